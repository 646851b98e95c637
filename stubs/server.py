# Stand-in for the update server: serves folder $2 over HTTPS on 127.0.0.1, port $1,
# with certificate $3 and key $4.
import functools, http.server, ssl, sys

port, folder, cert, key = sys.argv[1:5]
server = http.server.ThreadingHTTPServer(
    ("127.0.0.1", int(port)), functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
