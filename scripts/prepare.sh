#!/bin/bash
# Prepares a fresh Debian machine for Back end (run as root; safe to run again).
set -e
export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y mono-complete mono-fastcgi-server4 nginx-light mariadb-server
