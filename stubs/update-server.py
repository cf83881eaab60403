#!/usr/bin/env python3
# Stand-in for the agent's update servers (agent.updates.example and api.updates.example): https
# on 127.0.0.1:443 with the certificate that stubs/setup.sh makes. Everything is computed from the
# folder given as the first argument at each request: /latest.yml (the "version" file and the
# sha512 of EvneRix.exe), /agent (JSON downloadUrl and md5 of ZallarioCloudSetup.exe) and the files
# themselves. A file in the folder named like the path (latest.yml, agent) is served as it is.
import hashlib, http.server, json, os, ssl, sys

FOLDER, CERTIFICATE, KEY = sys.argv[1:4]


def digest(name, algorithm):
    with open(os.path.join(FOLDER, name), 'rb') as f:
        return hashlib.new(algorithm, f.read()).hexdigest()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        name = self.path.split('?')[0].lstrip('/')
        path = os.path.join(FOLDER, os.path.basename(name))
        try:
            if os.path.isfile(path):
                with open(path, 'rb') as f:
                    body = f.read()
            elif name == 'latest.yml':
                with open(os.path.join(FOLDER, 'version')) as f:
                    version = f.read().strip()
                body = ('version: %s\nsha512: %s\n' % (version, digest('EvneRix.exe', 'sha512'))).encode()
            elif name == 'agent':
                body = json.dumps({'downloadUrl': 'https://api.updates.example/ZallarioCloudSetup.exe',
                                   'md5': digest('ZallarioCloudSetup.exe', 'md5')}).encode()
            else:
                raise FileNotFoundError(name)
        except OSError:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(('127.0.0.1', 443), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(CERTIFICATE, KEY)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
