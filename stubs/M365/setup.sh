#!/usr/bin/env bash
# Setup of the Microsoft 365 stand-in (stubs/M365), not the real service: makes a local CA and a certificate for the
# host names the agent calls, trusts the CA and maps the names to 127.0.0.1 in /etc/hosts. Run as root; safe to rerun.
#   stubs/M365/setup.sh [tenant.json]     (default: sample-tenant.json beside this script; its "sharePointName" names
#                                          <tenant>.sharepoint.com, <tenant>-admin.sharepoint.com, <tenant>-my.sharepoint.com)
# Writes stubs/M365/certs/{ca.crt,ca.key,m365.crt,m365.key} (not committed).
set -euo pipefail

here="$(cd "$(dirname "$0")" && pwd)"
tenant_file="${1:-$here/sample-tenant.json}"
certs="$here/certs"

if [[ $(id -u) -ne 0 ]]; then
    echo "setup.sh: run as root (it writes /etc/hosts and the trusted CA list)" >&2
    exit 1
fi

tenant="$(sed -n 's/^[[:space:]]*"sharePointName"[[:space:]]*:[[:space:]]*"\([^"]*\)".*/\1/p' "$tenant_file" | head -n 1)"
if [[ -z "$tenant" ]]; then
    domain="$(sed -n 's/^[[:space:]]*"initialDomain"[[:space:]]*:[[:space:]]*"\([^".]*\)\..*/\1/p' "$tenant_file" | head -n 1)"
    tenant="$domain"
fi
if [[ -z "$tenant" ]]; then
    echo "setup.sh: no \"sharePointName\" or \"initialDomain\" in $tenant_file" >&2
    exit 1
fi

names=(
    graph.microsoft.com
    login.microsoftonline.com
    outlook.office365.com
    accounts.accesscontrol.windows.net
    "$tenant.sharepoint.com"
    "$tenant-admin.sharepoint.com"
    "$tenant-my.sharepoint.com"
)

mkdir -p "$certs"
cd "$certs"

# The local CA (kept across runs, so a trusted CA stays the same).
if [[ ! -s ca.key || ! -s ca.crt ]]; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
        -keyout ca.key -out ca.crt -subj "/CN=Microsoft 365 stand-in local CA" \
        -addext "basicConstraints=critical,CA:true" \
        -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    rm -f m365.crt
fi

# The server certificate, made again when the names change.
san="$(printf 'DNS:%s,' "${names[@]}")"
san="${san%,}"
if [[ ! -s m365.key || ! -s m365.crt || "$(cat names.txt 2>/dev/null)" != "$san" ]]; then
    openssl req -newkey rsa:2048 -nodes -sha256 -keyout m365.key -out m365.csr -subj "/CN=graph.microsoft.com" 2>/dev/null
    cat > m365.ext <<EOF
basicConstraints=CA:false
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectAltName=$san
EOF
    openssl x509 -req -in m365.csr -CA ca.crt -CAkey ca.key -CAcreateserial -sha256 -days 825 \
        -extfile m365.ext -out m365.crt 2>/dev/null
    rm -f m365.csr m365.ext
    echo "$san" > names.txt
fi
chmod 600 ca.key m365.key

# Trust the CA (OpenSSL's store, which .NET, curl and the agent read on Linux).
if ! cmp -s ca.crt /usr/local/share/ca-certificates/m365-stand-in-ca.crt; then
    cp ca.crt /usr/local/share/ca-certificates/m365-stand-in-ca.crt
    update-ca-certificates >/dev/null
fi

# Map the names to 127.0.0.1 once each (appending keeps /etc/hosts usable when it is bind-mounted).
for name in "${names[@]}"; do
    if ! grep -Eq "^[[:space:]]*127\.0\.0\.1[[:space:]]+([^#]*[[:space:]])?${name//./\\.}([[:space:]]|#|$)" /etc/hosts; then
        echo "127.0.0.1 $name # Microsoft 365 stand-in" >> /etc/hosts
    fi
done

echo "Microsoft 365 stand-in setup done: certificate $certs/m365.crt for ${names[*]}; CA trusted; names mapped to 127.0.0.1."
