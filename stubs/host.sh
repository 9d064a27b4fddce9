#!/bin/sh
# Stand-in for the Windows host the tool is made for: Debian's mono-complete runs the net48 exe,
# mariadb-server stands for the MySQL server and p7zip-full's 7z for 7-Zip. Run as root.
set -e
export DEBIAN_FRONTEND=noninteractive
apt-get install -y mono-complete mariadb-server p7zip-full
# Mono drops the drive letter of the code's C:\Program Files\7-Zip\7z.exe
mkdir -p "/Program Files/7-Zip"
ln -sf "$(command -v 7z)" "/Program Files/7-Zip/7z.exe"
# The key HKLM\SOFTWARE\MySQL AB, as MySQL's Windows installer leaves it, in Mono's machine registry
mkdir -p "${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/mysql ab"
# No systemd here: start MariaDB in the background and wait until it answers
if ! mariadb-admin ping --silent 2>/dev/null; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  mariadbd --user=mysql --bind-address=127.0.0.1 --port=3306 >/var/log/mariadbd.log 2>&1 &
  for i in $(seq 60); do mariadb-admin ping --silent 2>/dev/null && break; sleep 1; done
fi
# root logs in only through the socket: the backups use this user at 127.0.0.1
mariadb -e "CREATE USER IF NOT EXISTS 'backup'@'%' IDENTIFIED BY 'backup'; GRANT ALL ON *.* TO 'backup'@'%';"
