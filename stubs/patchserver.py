#!/usr/bin/env python3
"""Patch server stand-in (not the real one): serves the sample server folder over http on
127.0.0.1, throttled to a set rate so that a download lasts long enough to try 취소.
Usage: patchserver.py FOLDER PORT KB_PER_SECOND"""
import functools, http.server, sys, time

root, port, kbps = sys.argv[1], int(sys.argv[2]), int(sys.argv[3])

class Slow(http.server.SimpleHTTPRequestHandler):
    def copyfile(self, src, dst):
        try:
            while True:
                chunk = src.read(16384)
                if not chunk:
                    return
                dst.write(chunk)
                time.sleep(len(chunk) / (kbps * 1024.0))
        except (BrokenPipeError, ConnectionResetError):
            pass  # the launcher cancelled

    def log_message(self, *args):
        pass

http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Slow, directory=root)).serve_forever()
