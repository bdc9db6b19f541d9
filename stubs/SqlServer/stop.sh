#!/usr/bin/env bash
# Stops the TDS listener of the SQL Server stand-in (PostgreSQL keeps running).
[ -f /tmp/sqlstandin.pid ] && kill "$(cat /tmp/sqlstandin.pid)" 2>/dev/null; rm -f /tmp/sqlstandin.pid
