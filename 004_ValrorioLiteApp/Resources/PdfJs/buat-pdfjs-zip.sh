#!/usr/bin/env bash
# Builds ../Raw/pdfjs.zip, the schematics viewer's asset that PenampilSkema extracts (marker "pdfjs28"):
# pdf.min.js and pdf.worker.min.js (and the licence) from the npm package pdfjs-dist 2.8.335, with this
# folder's pdf.tpl.html and pdf.js. The zip is committed as built; run this after changing either file.
set -euo pipefail
cd "$(dirname "$0")"
kerja=$(mktemp -d)
trap 'rm -rf "$kerja"' EXIT
(cd "$kerja" && npm pack --silent pdfjs-dist@2.8.335 >/dev/null && tar xzf pdfjs-dist-2.8.335.tgz)
cp "$kerja/package/build/pdf.min.js" "$kerja/package/build/pdf.worker.min.js" "$kerja"
cp "$kerja/package/LICENSE" "$kerja/pdfjs-LICENSE"
cp pdf.tpl.html pdf.js "$kerja"
rm -f ../Raw/pdfjs.zip
(cd "$kerja" && TZ=UTC touch -t 202101010000 pdf.tpl.html pdf.js pdf.min.js pdf.worker.min.js pdfjs-LICENSE \
  && zip -X -9 -q "$OLDPWD/../Raw/pdfjs.zip" pdf.tpl.html pdf.js pdf.min.js pdf.worker.min.js pdfjs-LICENSE)
