#!/usr/bin/env bash
# Stand-in PKI: issues the demo user certificates from the stand-in CAs in this folder into Mono's
# user store ("My", with "MY" linked to it), private keys included, and records each CA's issued
# and revoked serials (openssl ca's index.txt) in $WELLADEX_PKI_DB, where the stand-in OCSP
# responder (stubs/server) reads them. Does nothing when this same script issued every recorded
# certificate still in the store; otherwise starts the records afresh.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
db=${WELLADEX_PKI_DB:-${XDG_DATA_HOME:-$HOME/.local/share}/wellaDex-pki}
store=$HOME/.config/.mono/certs

if [ -f "$db/issued" ]; then
  missing=0
  while read -r name file; do [ -f "$store/My/$file" ] || missing=1; done < "$db/issued"
  cmp -s "$0" "$db/issued-by" || missing=1
  [ $missing = 0 ] && { echo "demo certificates already in the store"; exit 0; }
  while read -r name file; do rm -f "$store/My/$file"; done < "$db/issued"
fi

rm -rf "$db"; mkdir -p "$db" "$store/My"; cp "$0" "$db/issued-by"
[ -e "$store/MY" ] || ln -s My "$store/MY"
for ca in "$here"/*/; do
  ca=$(basename "$ca"); mkdir -p "$db/$ca"; touch "$db/$ca/index.txt"; echo 1000 > "$db/$ca/serial"
done

# Mono re-encodes a private key with D at the modulus's width and DP, DQ, InverseQ at P's, and then
# loses a key where that width gives a leading zero byte: such keys are generated again.
good_key() {
  openssl rsa -in "$1" -traditional -outform DER 2>/dev/null | openssl asn1parse -inform DER |
    awk -F: '/INTEGER/ { l[++n] = length($NF) } END { exit !(l[4] == l[2] && l[7] == l[5] && l[8] == l[5] && l[9] == l[5]) }'
}

# issue NAME CA SUBJECT [openssl ca options]: key and certificate (no extensions) into the store.
issue() {
  local name=$1 ca=$2 subject=$3; shift 3
  local out=$db/certs/$name; mkdir -p "$db/certs"
  cat > "$db/ca.cnf" <<CNF
[ca]
default_ca = stand_in
[stand_in]
database = $db/$ca/index.txt
serial = $db/$ca/serial
new_certs_dir = $db/certs
certificate = $here/$ca/ca.crt
private_key = $here/$ca/ca.key
default_md = sha256
default_days = 1825
policy = any
unique_subject = no
[any]
countryName = optional
givenName = optional
surname = optional
serialNumber = optional
title = optional
organizationalUnitName = optional
localityName = optional
emailAddress = optional
organizationName = optional
commonName = supplied
CNF
  until [ -f "$out.key" ] && good_key "$out.key"; do openssl genrsa -out "$out.key" 2048 2>/dev/null; done
  openssl req -new -key "$out.key" -utf8 -out "$out.csr" -subj "$subject" 2>/dev/null
  openssl ca -batch -notext -utf8 -preserveDN -config "$db/ca.cnf" -in "$out.csr" -out "$out.crt" "$@" 2>/dev/null
  openssl pkcs12 -export -in "$out.crt" -inkey "$out.key" -out "$out.p12" -passout pass:demo \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
  certmgr -importKey -c -p demo My "$out.p12" >/dev/null
  local before; before=$(ls "$store/My")
  certmgr -add -c My "$out.crt" >/dev/null
  echo "$name $(ls "$store/My" | grep -vxF "$before")" >> "$db/issued"
}

# The T-CAT subject, read by position (CN, SERIALNUMBER, T, G, SN, three others, O, C).
issue valid ec-sectorpublic "/C=ES/O=Ajuntament de Girona/emailAddress=jpuig@girona.cat/L=Girona/OU=Serveis Informatics\
/SN=Puig Soler/GN=Jordi/title=Tecnic de sistemes/serialNumber=IDCES-12345678Z/CN=JORDI PUIG SOLER"
issue revoked ec-ciutadania "/C=ES/GN=Marta/SN=Roca Vidal/serialNumber=IDCES-87654321X/CN=MARTA ROCA VIDAL"
openssl ca -batch -config "$db/ca.cnf" -revoke "$db/certs/revoked.crt" -crl_reason keyCompromise 2>/dev/null
issue notyetvalid ec-sectorpublic "/C=ES/GN=Anna/SN=Serra Pla/serialNumber=IDCES-22222222J/CN=ANNA SERRA PLA" \
  -startdate 20350101000000Z -enddate 20400101000000Z
issue idcat ec-idcat "/C=ES/GN=Lluis/SN=Coll Rius/serialNumber=IDCES-33333333P/CN=LLUIS COLL RIUS"
issue dnie-firma ac-dnie-001 "/C=ES/GN=JORDI/SN=PUIG/serialNumber=12345678Z/CN=PUIG SOLER JORDI (FIRMA)"
issue dnie-autenticacion ac-dnie-001 "/C=ES/GN=JORDI/SN=PUIG/serialNumber=12345678Z/CN=PUIG SOLER JORDI (AUTENTICACIÓN)"
# Repeated name parts: two OUs in the subject; and in the issuer, as EC-Ciutadania's name has them.
issue repeatedou ec-sectorpublic "/C=ES/OU=Serveis Informatics/OU=Suport/GN=Oriol/SN=Vidal Ferrer/serialNumber=IDCES-55555555K/CN=ORIOL VIDAL FERRER"
issue ciutadania ec-ciutadania "/C=ES/GN=Nuria/SN=Bosch Grau/serialNumber=IDCES-44444444A/CN=NURIA BOSCH GRAU"
# Unknown to OCSP: its serial is taken off the CA's records once issued.
issue unknown ec-sectorpublic "/C=ES/GN=Pere/SN=Font Mas/serialNumber=IDCES-11111111H/CN=PERE FONT MAS"
sed -i '$d' "$db/ec-sectorpublic/index.txt"
echo "demo certificates issued into the store; records in $db"
