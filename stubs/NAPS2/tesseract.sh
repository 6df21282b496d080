#!/bin/sh
# Stand-in for the Tesseract engine the app ships in _win64: hands on to Debian's tesseract (package tesseract-ocr).
# One page is one job: Debian's build spreads it over OpenMP threads that spin, slowing a busy machine many times over.
OMP_THREAD_LIMIT=${OMP_THREAD_LIMIT:-1} exec tesseract "$@"
