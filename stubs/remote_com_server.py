#!/usr/bin/env python3
"""Stands for the remote COM port server: a TCP serial bridge. Its config port (data port + 1)
answers "N raw -echo" with the port's settings ("speed N;...") and closes; a speed the port
does not support leaves the old one. Its data port stands for the device: it echoes what it gets.
Usage: python3 stubs/remote_com_server.py [DATA_PORT]   (none or 0: a free pair; it prints the data port)"""
import socket, socketserver, sys, threading

SPEEDS = (1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200)
speed = 38400


class Config(socketserver.StreamRequestHandler):
    def handle(self):
        global speed
        words = self.rfile.readline().decode("ascii", "replace").split()
        if words and words[0].isdigit() and int(words[0]) in SPEEDS:
            speed = int(words[0])
        self.wfile.write(("speed %d;\nparity none;\ncsize 8;\nstopb 1;\ncrtscts no;\nxonxoff no;\n"
                          "local yes;\nraw;\necho no;\nspeed %d" % (speed, speed)).encode("ascii"))
        self.request.shutdown(socket.SHUT_WR)
        self.rfile.read()


class Echo(socketserver.BaseRequestHandler):
    def handle(self):
        data = self.request.recv(1024)
        while data:
            self.request.sendall(data)
            data = self.request.recv(1024)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


port = int(sys.argv[1]) if len(sys.argv) > 1 else 0
while True:
    data = Server(("127.0.0.1", port), Echo)
    try:
        config = Server(("127.0.0.1", data.server_address[1] + 1), Config)
        break
    except OSError:
        data.server_close()
        if port:
            raise
print("data port %d, config port %d" % (data.server_address[1], config.server_address[1]), flush=True)
threading.Thread(target=config.serve_forever, daemon=True).start()
data.serve_forever()
