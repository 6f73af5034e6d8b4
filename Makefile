WEB = src/Web
PASSWORD = $(shell sed -n 's/.*key="AS2PartnerTimeStamp" value="\([^"]*\)".*/\1/p' $(WEB)/Web.config)

all: $(WEB)/bin/BRADETO.Stubs.dll $(WEB)/App_Data/as2.pfx

$(WEB)/bin/BRADETO.Stubs.dll: stubs/*.cs
	mkdir -p $(WEB)/bin
	mcs -t:library -r:System.Web.dll -r:System.Security.dll -r:System.Configuration.dll -out:$@ stubs/*.cs

$(WEB)/App_Data/as2.pfx:
	mkdir -p $(WEB)/App_Data
	openssl req -x509 -newkey rsa:2048 -noenc -days 3650 -subj /CN=TITAN -keyout /dev/stdout | openssl pkcs12 -export \
	  -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -passout pass:$(PASSWORD) -out $@

run: all
	fastcgi-mono-server4 /applications=/:$(WEB)/ /socket=tcp:127.0.0.1:9000 & f=$$!; \
	nginx -p "$$PWD" -c nginx.conf & n=$$!; \
	trap 'kill $$f $$n' INT TERM; wait

test: all
	PASSWORD=$(PASSWORD) bash tests/run.sh

.PHONY: all run test
