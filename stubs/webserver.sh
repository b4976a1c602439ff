#!/bin/sh
# Stand-in for the game's web server: Python's own http.server over stubs/web/ on 127.0.0.1:8000,
# the address that web.txt names. It sends Last-Modified and answers If-Modified-Since with 304.
exec python3 -m http.server 8000 --bind 127.0.0.1 --directory "$(dirname "$0")/web"
