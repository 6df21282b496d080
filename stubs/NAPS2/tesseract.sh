#!/bin/sh
# Stand-in for the Tesseract engine the app ships in _win64: hands on to Debian's tesseract (package tesseract-ocr).
exec tesseract "$@"
