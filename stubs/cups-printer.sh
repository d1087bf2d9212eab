#!/usr/bin/env bash
# Stand-in for the service's printer: a CUPS queue "ECG", made the default printer, that turns each
# printed document into a PDF in /var/spool/cups-pdf/ECG.
set -euo pipefail
if ! command -v cupsd >/dev/null || [ ! -e /usr/lib/cups/backend/cups-pdf ]; then
    apt-get update
    apt-get install -y cups printer-driver-cups-pdf
fi
sed -i 's|^#\?Out .*|Out /var/spool/cups-pdf/ECG|' /etc/cups/cups-pdf.conf
pgrep -x cupsd >/dev/null || cupsd
for _ in $(seq 50); do lpstat -r >/dev/null 2>&1 && break; sleep 0.2; done
lpadmin -p ECG -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
lpadmin -d ECG
