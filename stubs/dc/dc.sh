#!/bin/bash
# Stand-in for two "Zenderia DCs" (the management centres' MySQL databases the agent reports to):
# two MariaDB servers from Debian on port 3306 with TLS, database Zenderia, the agent's users.
#   127.0.0.1  format 2: table agent_messages      127.0.0.2  format 1: only table Messages_In
# Usage: dc.sh start [ADDR...] | stop [ADDR...]   (no ADDR: both DCs)
# Settings: DC_STATE_DIR (data, sockets, logs, certificates; default /tmp/zenderia-dc),
#           DC_PASSWORD (the per-DC password a user would type; default dc-secret).
# Each account takes the built-in password the code sends OR DC_PASSWORD; etel_msg (the agent's
# heartbeats, format 2 only, and the Troubleshooter) takes both programs' built-in ones. MySql.Data
# follows one authentication switch only, so it reaches the first two passwords of an account:
# etel_msg's first is the agent's on 127.0.0.1 and the Troubleshooter's on 127.0.0.2.
set -u
S=${DC_STATE_DIR:-/tmp/zenderia-dc}
PW=${DC_PASSWORD:-dc-secret}
ALL="127.0.0.1 127.0.0.2"

sq() { local v=${1//\\/\\\\}; printf "'%s'" "${v//\'/\'\'}"; }   # SQL string literal

running() {  # pid of our server for $1, or nothing
  local p; p=$(cat "$S/$1/mysqld.pid" 2>/dev/null) || return 1
  tr '\0' ' ' < "/proc/$p/cmdline" 2>/dev/null | grep -qF -- "--datadir=$S/$1/data " && echo "$p"
}

certs() {
  [ -f "$S/ssl/server-cert.pem" ] && return
  mkdir -p "$S/ssl" && cd "$S/ssl" || exit 1
  { openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Zenderia DC test CA" \
      -keyout ca-key.pem -out ca.pem &&
    openssl req -newkey rsa:2048 -nodes -subj "/CN=Zenderia DC" -keyout server-key.pem -out server.csr &&
    openssl x509 -req -in server.csr -CA ca.pem -CAkey ca-key.pem -CAcreateserial -days 3650 \
      -extfile <(echo "subjectAltName=IP:127.0.0.1,IP:127.0.0.2") -out server-cert.pem
  } >"$S/ssl/openssl.log" 2>&1 || { cat "$S/ssl/openssl.log"; exit 1; }
  cd - >/dev/null
}

schema() {  # SQL run as root at every start (idempotent)
  local t u e="DEFAULT_PASSWORD_PLACEHOLDER INSERT,SELECT DEFAULT_DC_PASSWORD_PLACEHOLDER"
  if [ "$1" = 127.0.0.1 ]; then
    t="CREATE TABLE IF NOT EXISTS agent_messages (
      username VARCHAR(255), time INT UNSIGNED, ipaddr_v4 INT UNSIGNED, ipaddr_v6 VARBINARY(16),
      ad_server VARCHAR(255), domain VARCHAR(255), reporting_agent VARCHAR(255), message_type VARCHAR(32));"
  else
    t="CREATE TABLE IF NOT EXISTS Messages_In (
      source_serial VARCHAR(64), command_type VARCHAR(64), command_text TEXT);"
    e="DEFAULT_DC_PASSWORD_PLACEHOLDER INSERT,SELECT DEFAULT_PASSWORD_PLACEHOLDER"
  fi
  echo "DELETE FROM mysql.global_priv WHERE user=''; FLUSH PRIVILEGES;
    CREATE DATABASE IF NOT EXISTS Zenderia; USE Zenderia; $t"
  for u in "agent_reader <DEFAULT_DB_PASSWORD> SELECT" "agent_msg <DB_PASSWORD> INSERT,SELECT" \
           "etel_msg $e"; do
    set -- $u
    echo "CREATE OR REPLACE USER '$1'@'%' IDENTIFIED VIA mysql_native_password USING PASSWORD($(sq "$2"))
      OR mysql_native_password USING PASSWORD($(sq "$PW"))${4:+ OR mysql_native_password USING PASSWORD($(sq "$4"))}; GRANT $3 ON Zenderia.* TO '$1'@'%';"
  done
}

start_one() {
  local a=$1 d=$S/$1 i
  if [ -n "$(running "$a")" ]; then echo "DC $a: already running"; return; fi
  if (exec 3<>"/dev/tcp/$a/3306") 2>/dev/null; then
    echo "DC $a: port 3306 is taken by another server (Debian's mariadb? stop it first)" >&2; return 1
  fi
  mkdir -p "$d"; rm -f "$d/mysqld.pid" "$d/mysqld.sock"
  if [ ! -d "$d/data/mysql" ]; then
    mariadb-install-db --no-defaults --user=root --datadir="$d/data" --skip-test-db \
      --auth-root-authentication-method=socket >"$d/install.log" 2>&1 || { cat "$d/install.log"; return 1; }
  fi
  setsid mariadbd --no-defaults --user=root --datadir="$d/data" --socket="$d/mysqld.sock" \
    --pid-file="$d/mysqld.pid" --log-error="$d/mysqld.log" --bind-address="$a" --port=3306 \
    --skip-name-resolve --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
    --innodb-buffer-pool-size=64M --ssl-ca="$S/ssl/ca.pem" --ssl-cert="$S/ssl/server-cert.pem" \
    --ssl-key="$S/ssl/server-key.pem" </dev/null >>"$d/mysqld.log" 2>&1 &
  for i in $(seq 120); do
    mariadb-admin --no-defaults -S "$d/mysqld.sock" -u root ping >/dev/null 2>&1 && break
    kill -0 $! 2>/dev/null || break
    sleep 0.5
  done
  if ! schema "$a" | mariadb --no-defaults -S "$d/mysqld.sock" -u root; then
    echo "DC $a: did not start; end of $d/mysqld.log:" >&2; tail -n 20 "$d/mysqld.log" >&2; return 1
  fi
  echo "DC $a: started (format $([ "$a" = 127.0.0.1 ] && echo 2 || echo 1))"
}

stop_one() {
  local p i; p=$(running "$1") || { echo "DC $1: not running"; return; }
  kill -TERM "$p"
  for i in $(seq 120); do kill -0 "$p" 2>/dev/null || break; sleep 0.5; done
  if kill -0 "$p" 2>/dev/null; then echo "DC $1: still running (pid $p)" >&2; return 1; fi
  echo "DC $1: stopped"
}

cmd=${1:-}; shift
addrs=${*:-$ALL}
for a in $addrs; do
  case " $ALL " in *" $a "*) ;; *) echo "unknown DC $a (one of: $ALL)" >&2; exit 2;; esac
done
rc=0
case $cmd in
  start)
    certs
    for a in $addrs; do start_one "$a" || rc=1; done
    echo "Rows: mariadb --no-defaults -S $S/127.0.0.1/mysqld.sock -u root Zenderia -e 'SELECT * FROM agent_messages'"
    echo "      mariadb --no-defaults -S $S/127.0.0.2/mysqld.sock -u root Zenderia -e 'SELECT * FROM Messages_In'";;
  stop)
    for a in $addrs; do stop_one "$a" || rc=1; done;;
  *) echo "usage: $0 start|stop [127.0.0.1] [127.0.0.2]" >&2; exit 2;;
esac
exit $rc
