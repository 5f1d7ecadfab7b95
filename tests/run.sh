#!/usr/bin/env bash
# The test command: installs and starts MariaDB when needed, loads the shipped schema into a
# fresh test database, builds the app and runs the tests. Run it as root (apt-get, mariadb).
set -euo pipefail
cd "$(dirname "$0")/.."

if ! dpkg -s mariadb-server >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
mariadb-admin ping >/dev/null 2>&1 || service mariadb start

mariadb <<'SQL'
DROP DATABASE IF EXISTS labelcraft_test;
CREATE DATABASE labelcraft_test CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'labelcraft_test'@'localhost' IDENTIFIED BY 'labelcraft_test';
GRANT ALL ON labelcraft_test.* TO 'labelcraft_test'@'localhost';
SQL
mariadb labelcraft_test < src/LabelMeDesktop/schema.sql

dotnet build src/LabelMeDesktop/LabelMeDesktop.csproj
dotnet test tests/LabelMeDesktop.Tests
