#!/usr/bin/env bash
# Stand-in for the check printer: CUPS with a PDF printer named "PDF" as the system default, so
# PrintDocument.Print() under Mono writes each page as a Letter PDF into ~/PDF instead of paper.
# Installs CUPS and the PDF driver if missing, starts cupsd and adds the printer; safe to run twice.
set -euo pipefail

packages=(cups printer-driver-cups-pdf poppler-utils)
missing=()
for package in "${packages[@]}"; do
  dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

# lpstat -r exits 0 either way; only what it prints tells whether the scheduler runs.
scheduler_running() { [ "$(lpstat -r 2>/dev/null)" = 'scheduler is running' ]; }
if ! scheduler_running; then
  setsid /usr/sbin/cupsd -f >/dev/null 2>&1 < /dev/null &
  for _ in $(seq 50); do
    scheduler_running && break
    sleep 0.1
  done
fi

lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
lpadmin -d PDF
lpstat -d
