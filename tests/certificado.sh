#!/usr/bin/env bash
# Makes a test certificate for RUT $1 (e.g. 12345678-9), issued by a test CA, and puts it, with
# its private key, in Mono's store of the current user ($HOME/.config/.mono/certs/MY); the CA goes
# in the user's Trust store and the CA's (empty) CRL in the CA store, so the chain checks out.
# Under Mono the signer reads the RUT from the Subject Alternative Name as Mono prints it:
# a DNS name holding '160a' and the hex of the RUT. The policy makes the certificate type RDG.
set -e
rut=$1
dir=$(mktemp -d)
hex=$(printf '%s' "$rut" | od -An -tx1 | tr -d ' \n')
# Mono hands the key to BoringSSL, which refuses a key number shorter than its full length
# (Mono writes it with leading zeros); OpenSSL 3 often makes one, so make keys until all are full.
completa() {
  openssl rsa -in "$dir/clave.pem" -noout -text | awk '/^[a-zA-Z]/ { f = $1; next } { gsub(/[ :]/, ""); h[f] = h[f] $0 }
    END { for (k in h) { sub(/^00/, "", h[k]); n[k] = length(h[k]) }
          exit !(n["privateExponent:"] == 512 && n["exponent1:"] == 256 && n["exponent2:"] == 256 && n["coefficient:"] == 256) }'
}
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout "$dir/ca.key" -out "$dir/ca.pem" \
  -subj "/CN=CA de prueba/C=CL" 2>/dev/null
touch "$dir/index.txt"
echo 01 > "$dir/crlnumber"
openssl ca -gencrl -keyfile "$dir/ca.key" -cert "$dir/ca.pem" -out "$dir/ca.crl.pem" -config <(printf '%s\n' \
  '[ca]' 'default_ca = c' '[c]' "database = $dir/index.txt" "crlnumber = $dir/crlnumber" 'default_md = sha256' \
  'default_crl_days = 365' 'crl_extensions = e' '[e]' 'authorityKeyIdentifier = keyid') 2>/dev/null
until [ -f "$dir/cert.pem" ] && completa; do
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -CA "$dir/ca.pem" -CAkey "$dir/ca.key" -keyout "$dir/clave.pem" -out "$dir/cert.pem" \
    -subj "/CN=Firmante $rut/C=CL" -addext "subjectAltName=DNS:160a$hex" \
    -addext "certificatePolicies=1.3.6.1.4.1.99999.1" 2>/dev/null
done
openssl pkcs12 -export -in "$dir/cert.pem" -inkey "$dir/clave.pem" -out "$dir/cert.pfx" -passout pass:prueba \
  -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
certmgr -add -c -p prueba My "$dir/cert.pfx" >/dev/null
openssl x509 -in "$dir/ca.pem" -outform der -out "$dir/ca.cer"
openssl crl -in "$dir/ca.crl.pem" -outform der -out "$dir/ca.crl"
certmgr -add -c Trust "$dir/ca.cer" >/dev/null
certmgr -add -crl CA "$dir/ca.crl" >/dev/null
certs=${XDG_CONFIG_HOME:-$HOME/.config}/.mono/certs
# Mono opens the store as MY; certmgr writes to My: keep one folder, under both names.
if [ ! -L "$certs/MY" ]; then
  mv "$certs/MY"/* "$certs/My/" 2>/dev/null || true
  rm -rf "$certs/MY"
  ln -s My "$certs/MY"
fi
rm -rf "$dir"
