#!/usr/bin/env python3
# Stand-in for the cloud blob storage behind the URLs 005 is sent: a firmware update's
# file_location (GET of a file in FOLDER) and an engineering-log upload's upload_url (PUT: the body
# is stored in FOLDER under the URL's file name, the request headers beside it in <name>.headers).
# Query strings (access signatures) are ignored. Serves on 127.0.0.1 only and prints its port.
# Usage: blobstore.py FOLDER [PORT]   (port 0 or none: a free one)
import http.server
import sys


class Blobs(http.server.SimpleHTTPRequestHandler):
    def do_PUT(self):
        path = self.translate_path(self.path)
        with open(path, 'wb') as body:
            body.write(self.rfile.read(int(self.headers['Content-Length'])))
        with open(path + '.headers', 'w') as headers:
            headers.write(str(self.headers))
        self.send_response(201)
        self.end_headers()


folder = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 0
server = http.server.ThreadingHTTPServer(('127.0.0.1', port), lambda *a: Blobs(*a, directory=folder))
print(server.server_address[1], flush=True)
server.serve_forever()
