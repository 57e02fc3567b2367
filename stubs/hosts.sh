#!/usr/bin/env bash
# Test hosts for the connector on this machine, all on loopback, from Debian's packages:
# a throwaway CA with a certificate for localhost (trusted by Mono through cert-sync), a RabbitMQ
# broker (TLS only, localhost:5671) with the connector's vhost, user and queues, and a Samba AD DC
# (LDAP 389, LDAPS 636) seeded with users and nested groups. It writes the connector's
# credentials.json where CredentialsWriterReader reads it.
# Usage: stubs/hosts.sh start | stop      (state in $HOSTS_DIR, default /tmp/trustlogin-hosts)
set -eu
DIR=${HOSTS_DIR:-/tmp/trustlogin-hosts}
DATA=/usr/share/TrustLoginADConnectorData
MQ_VHOST=trustlogin MQ_USER=connector MQ_PASS=Mq-Secret-4711
AD_PASS=Admin-Secret-4711 USER_PASS=User-Secret-4711
export HOME=$DIR/home RABBITMQ_CONFIG_FILE=$DIR/rabbitmq.conf RABBITMQ_MNESIA_BASE=$DIR/mnesia \
  RABBITMQ_LOG_BASE=$DIR/log RABBITMQ_PID_FILE=$DIR/rabbitmq.pid RABBITMQ_NODENAME=rabbit@localhost \
  RABBITMQ_NODE_IP_ADDRESS=127.0.0.1 ERL_EPMD_ADDRESS=127.0.0.1
SMB="-s $DIR/samba/etc/smb.conf"

stop() {
  for pid in samba.pid rabbitmq.pid epmd.pid; do
    [ -f "$DIR/$pid" ] && pkill -F "$DIR/$pid" -x "samba|beam.smp|epmd" || true
  done
  sleep 2
  rm -rf "$DIR"
}

certificates() {
  mkdir -p "$DIR/home" "$DIR/log"
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=TrustLoginTestCA $(date +%s)" \
    -keyout "$DIR/ca.key" -out "$DIR/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj /CN=localhost -keyout "$DIR/server.key" \
    -out "$DIR/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\n' > "$DIR/san.ext"
  openssl x509 -req -in "$DIR/server.csr" -CA "$DIR/ca.crt" -CAkey "$DIR/ca.key" -CAcreateserial \
    -days 30 -extfile "$DIR/san.ext" -out "$DIR/server.crt" 2>/dev/null
  chmod 600 "$DIR/server.key"
  cert-sync "$DIR/ca.crt" > /dev/null
}

broker() {
  cat > "$DIR/rabbitmq.conf" <<CONF
listeners.tcp = none
listeners.ssl.default = 127.0.0.1:5671
ssl_options.cacertfile = $DIR/ca.crt
ssl_options.certfile = $DIR/server.crt
ssl_options.keyfile = $DIR/server.key
ssl_options.verify = verify_none
CONF
  epmd -address 127.0.0.1 & echo $! > "$DIR/epmd.pid"
  /usr/lib/rabbitmq/bin/rabbitmq-server > "$DIR/log/rabbitmq.out" 2>&1 &
  /usr/lib/rabbitmq/bin/rabbitmqctl wait --timeout 60 "$RABBITMQ_PID_FILE" > /dev/null
  /usr/lib/rabbitmq/bin/rabbitmqctl add_vhost $MQ_VHOST > /dev/null
  /usr/lib/rabbitmq/bin/rabbitmqctl add_user $MQ_USER $MQ_PASS > /dev/null
  /usr/lib/rabbitmq/bin/rabbitmqctl set_permissions -p $MQ_VHOST $MQ_USER '.*' '.*' '.*' > /dev/null
  for queue in connector.inbound connector.outbound; do
    amqp-declare-queue -u amqps://$MQ_USER:$MQ_PASS@localhost:5671/$MQ_VHOST --cacert="$DIR/ca.crt" \
      -d -q $queue > /dev/null
  done
  mkdir -p $DATA
  printf '{"Host":"localhost:5671","VHost":"%s","Username":"%s","Password":"%s"}\n' \
    $MQ_VHOST $MQ_USER $MQ_PASS > $DATA/credentials.json
}

directory() {
  samba-tool domain provision -s /dev/null --targetdir="$DIR/samba" --realm=EXAMPLE.TEST \
    --domain=EXAMPLE --host-name=dc1 --server-role=dc --dns-backend=NONE --adminpass=$AD_PASS \
    --option="interfaces=127.0.0.1" --option="bind interfaces only=yes" \
    --option="server services=ldap" > "$DIR/log/provision.out" 2>&1
  sed -i "/\[global\]/a \\\tldap server require strong auth = no\n\ttls enabled = yes\n\ttls keyfile = $DIR/server.key\n\ttls certfile = $DIR/server.crt\n\ttls cafile = $DIR/ca.crt\n\tpid directory = $DIR" \
    "$DIR/samba/etc/smb.conf"
  # givenName, sn, mail, department, telephoneNumber, postalCode, st, l, streetAddress
  seed_user alice Alice Anders alice@example.test Sales 03-1111-0001 100-0001 Tokyo Chiyoda "1-1 Marunouchi"
  seed_user bob Bob Brown bob@example.test Support 03-1111-0002 100-0002 Osaka Kita "2-2 Umeda"
  seed_user carol Carol Clark carol@example.test Support 03-1111-0003 100-0003 Kyoto Sakyo "3-3 Ginkaku"
  samba-tool user create searcher $USER_PASS $SMB > /dev/null
  # carol: disabled (2), and "sensitive, cannot be delegated" (0x100000)
  printf 'dn: CN=Carol Clark,CN=Users,DC=example,DC=test\nchangetype: modify\nreplace: userAccountControl\nuserAccountControl: 1049090\n\n' \
    >> "$DIR/attributes.ldif"
  samba-tool group add Staff $SMB > /dev/null
  samba-tool group add Team $SMB > /dev/null
  samba-tool group addmembers Team bob,carol $SMB > /dev/null
  samba-tool group addmembers Staff alice,Team $SMB > /dev/null
  samba $SMB -F --no-process-group -M single > "$DIR/log/samba.out" 2>&1 &
  for _ in $(seq 60); do
    ldapsearch -x -H ldap://127.0.0.1 -b "" -s base > /dev/null 2>&1 && break
    sleep 1
  done
  ldapmodify -x -H ldap://127.0.0.1 -D CN=Administrator,CN=Users,DC=example,DC=test -w $AD_PASS \
    -f "$DIR/attributes.ldif" > /dev/null
}

seed_user() {
  samba-tool user create "$1" $USER_PASS --given-name="$2" --surname="$3" --mail-address="$4" \
    --department="$5" --telephone-number="$6" $SMB > /dev/null
  cat >> "$DIR/attributes.ldif" <<LDIF
dn: CN=$2 $3,CN=Users,DC=example,DC=test
changetype: modify
replace: postalCode
postalCode: $7
-
replace: st
st: $8
-
replace: l
l: $9
-
replace: streetAddress
streetAddress: ${10}

LDIF
}

case "${1:-}" in
  start) stop; certificates; broker; directory; echo "hosts started; state in $DIR" ;;
  stop) stop ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
