#!/bin/bash
# The checks of the AS2 page, through the host that `make run` starts (run by `make test`).
cd "$(dirname "$0")/.."
url=http://127.0.0.1:8080/as2.aspx
data=src/Web/App_Data
log=$data/titan.log
tmp=$(mktemp -d)
rm -f $log
passed=0 failed=0
setsid make -s run > $tmp/host.log 2>&1 & host=$!
trap 'kill -- -$host; rm -rf $tmp' EXIT
check() { if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAILED: $1"; fi; }
for i in $(seq 90); do curl -sf -o /dev/null $url && break; sleep 1; done

openssl pkcs12 -in $data/as2.pfx -passin pass:$PASSWORD -nokeys | openssl x509 > $tmp/cert.pem
pem=$(sed 's/$/<BR>/' $tmp/cert.pem | tr -d '\n')
curl -s $url > $tmp/page
check "GET shows the header, the footer and the server's AS2 certificate" \
  'grep -q "<h1>BRADETO Titan Server" $tmp/page && grep -q "web interface</p>" $tmp/page && grep -qF "class=\"cert\">$pem</div>" $tmp/page'

mv $data/as2.pfx $tmp/
code=$(curl -s -o $tmp/page -w '%{http_code}' $url)
mv $tmp/as2.pfx $data/
check "GET without the certificate answers the page and logs the exception" \
  '[ $code = 200 ] && grep -q "web interface</p>" $tmp/page && grep -q "FileNotFoundException: .*as2.pfx" $log'

printf 'Content-Type: application/edi-x12\r\nContent-Disposition: attachment; filename="po.edi"\r\n\r\nISA*00~' |
  openssl smime -encrypt -binary -aes128 -outform DER $tmp/cert.pem > $tmp/msg
post() { curl -s --data-binary @$tmp/msg -H 'Content-Type: application/pkcs7-mime' -H 'AS2-From: PARTNER' -H 'AS2-To: TITAN' "$@" $url; }
refused() { grep -q "processed/error: unexpected-processing-error" $1 && grep -q "AS2 Module not activated on this server!" $1; }
post -H 'Message-ID: <sync@partner>' > $tmp/mdn
check "POST is answered with an MDN that reports the missing AS2 licence" \
  'refused $tmp/mdn && grep -q "Original-Message-ID: <sync@partner>" $tmp/mdn && ! grep -q "<html" $tmp/mdn'
check "POST is logged with the partner's IP address and AS2-From" \
  'grep -q "IP Address \[127.0.0.1\]" $log && grep -q "AS2-From: \[PARTNER\]" $log'

timeout 30 python3 -c 'import http.server as h, sys
class H(h.BaseHTTPRequestHandler):
    def do_POST(s):
        open(sys.argv[1], "wb").write(s.rfile.read(int(s.headers["Content-Length"]))); s.send_response(200); s.end_headers()
h.HTTPServer(("127.0.0.1", 8081), H).handle_request()' $tmp/async 2> /dev/null & listener=$!
sleep 1
post -H 'Message-ID: <async@partner>' -H 'Receipt-Delivery-Option: http://127.0.0.1:8081/mdn' > /dev/null
wait $listener
check "POST with Receipt-Delivery-Option sends the MDN to that URL" \
  'refused $tmp/async && grep -q "Original-Message-ID: <async@partner>" $tmp/async'

curl -s --data-binary 'ISA*00~' $url > $tmp/mdn
check "POST without AS2 headers is answered with an MDN that reports the error" \
  'grep -q "processed/error" $tmp/mdn && grep -q "AS2-From or AS2-To header is missing" $tmp/mdn && ! grep -q "<html" $tmp/mdn'

echo "$passed passed, $failed failed"
[ $failed = 0 ]
