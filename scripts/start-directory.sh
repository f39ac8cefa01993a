#!/usr/bin/env bash
# Starts the stand-in for an Active Directory domain controller: Debian's slapd (OpenLDAP) on
# 127.0.0.1, configured from stubs/Directory (slapd.conf, ad.schema, rootdse.ldif) and loaded with
# stubs/Directory/seed.ldif, the forest corp.example / sales.corp.example described there.
# Re-runnable: a slapd already running from this run folder is stopped and the seed loaded afresh.
# Settings (environment): DIRECTORY_PORT (3899), DIRECTORY_DIR (run/directory),
# DIRECTORY_ADMIN_PASSWORD (Adm1n_2026, both domains' Administrator),
# DIRECTORY_USER_PASSWORD (Us3r_2026, the other users).
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
DIRECTORY_PORT="${DIRECTORY_PORT:-3899}"
DIR="${DIRECTORY_DIR:-$ROOT/run/directory}"
STUB="$ROOT/stubs/Directory"
DIRECTORY_ADMIN_PASSWORD="${DIRECTORY_ADMIN_PASSWORD:-Adm1n_2026}"
DIRECTORY_USER_PASSWORD="${DIRECTORY_USER_PASSWORD:-Us3r_2026}"
SLAPD="$(command -v slapd || echo /usr/sbin/slapd)"
SLAPADD="$(command -v slapadd || echo /usr/sbin/slapadd)"
SLAPPASSWD="$(command -v slappasswd || echo /usr/sbin/slappasswd)"
URL="ldap://127.0.0.1:$DIRECTORY_PORT"
mkdir -p "$DIR"

# Stop the slapd of this run folder, if any.
OLD="$(cat "$DIR/slapd.pid" 2>/dev/null || true)"
if [ -n "$OLD" ] && kill -0 "$OLD" 2>/dev/null; then
    kill "$OLD"
    for _ in $(seq 1 50); do kill -0 "$OLD" 2>/dev/null || break; sleep 0.2; done
fi
rm -rf "$DIR/sales" "$DIR/configuration" "$DIR/corp" "$DIR/slapd.pid"
mkdir -p "$DIR/sales" "$DIR/configuration" "$DIR/corp"

sed -e "s|@DIR@|$STUB|g" -e "s|@RUN@|$DIR|g" "$STUB/slapd.conf" >"$DIR/slapd.conf"

# The seed with hashed passwords, split by naming context (one slapd database each).
ADMIN_HASH="$("$SLAPPASSWD" -h '{SSHA}' -s "$DIRECTORY_ADMIN_PASSWORD")"
USER_HASH="$("$SLAPPASSWD" -h '{SSHA}' -s "$DIRECTORY_USER_PASSWORD")"
sed -e "s|@ADMIN_PASSWORD_HASH@|$ADMIN_HASH|" -e "s|@USER_PASSWORD_HASH@|$USER_HASH|" "$STUB/seed.ldif" |
    awk -v dir="$DIR" 'BEGIN { RS = ""; ORS = "\n\n" }
        {
            if (!match($0, /(^|\n)dn: [^\n]*/)) next
            dn = tolower(substr($0, RSTART, RLENGTH))
            if (dn ~ /dc=sales,dc=corp,dc=example$/) db = "sales"
            else if (dn ~ /cn=configuration,dc=corp,dc=example$/) db = "configuration"
            else if (dn ~ /dc=corp,dc=example$/) db = "corp"
            else { print "no database for " dn > "/dev/stderr"; exit 1 }
            print > (dir "/" db ".ldif")
        }'
for db in "sales:DC=sales,DC=corp,DC=example" "configuration:CN=Configuration,DC=corp,DC=example" \
          "corp:DC=corp,DC=example"; do
    "$SLAPADD" -q -f "$DIR/slapd.conf" -b "${db#*:}" -l "$DIR/${db%%:*}.ldif"
done

"$SLAPD" -f "$DIR/slapd.conf" -h "$URL/" >"$DIR/slapd.log" 2>&1
for _ in $(seq 1 75); do
    ldapsearch -x -LLL -H "$URL" -b "" -s base defaultNamingContext >/dev/null 2>&1 && break
    sleep 0.2
done
ldapsearch -x -LLL -H "$URL" -b "" -s base defaultNamingContext >/dev/null ||
    { echo "slapd did not start, see $DIR/slapd.log" >&2; exit 1; }
echo "Directory (slapd) on $URL: DC=corp,DC=example (CORP), DC=sales,DC=corp,DC=example (SALES), CN=Configuration,DC=corp,DC=example; config $DIR/slapd.conf"
