#!/usr/bin/env python3
"""Stand-in for the update servers the updater asks: the ini page, the update API, the file and
component downloads, cef109.exe and Acesso.exe.

It listens on 127.0.0.1 as the proxy that the updater reaches through http_proxy. For https it
answers CONNECT and ends the TLS itself, with a certificate for the hosts the code names, made at
its start with openssl from a CA that it makes Mono trust with `cert-sync --user`. It serves the
folder it is given:
  - .../ini.html                 the API address, between the first '>' and the next '<';
  - POST .../setup/verificar     the JSON list of the folder's files changed after the posted date
                                 (a file X.zip is listed as X, so that its web path is X.zip);
  - GET .../setup/<path>.zip     that file zipped, or the folder's own zip of that name;
  - GET .../cef109.exe, .../Acesso.exe   those files, where the folder holds them;
anything else is a 404. With --manutencao the API answers a maintenance page instead of the list.

    python3 stubs/servidor.py PASTA [--porta N] [--manutencao]
It prints "http_proxy=http://127.0.0.1:PORT" once it is ready.
"""
import argparse, io, json, os, re, ssl, subprocess, sys, tempfile, urllib.parse, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

API = "https://api.servidor-cfc.example/api/"
HOSTS = ["storage.googleapis.com", "api-legacy.servidor-cfc.example", "downloads.example",
         urllib.parse.urlsplit(API).hostname]
CERTIFICADOS = os.path.join(os.path.expanduser("~"), ".cache", "valdaro-servidor")


def openssl(*args):
    subprocess.run(["openssl", *args], check=True, capture_output=True)


def preparar_certificado():
    """Makes the CA once and has Mono trust it; makes the hosts' certificate at every start."""
    os.makedirs(CERTIFICADOS, exist_ok=True)
    ca, ca_chave = os.path.join(CERTIFICADOS, "ca.crt"), os.path.join(CERTIFICADOS, "ca.key")
    if not os.path.exists(ca):
        openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                "-subj", "/CN=ValdaRo servidor stand-in CA", "-keyout", ca_chave, "-out", ca)
    subprocess.run(["cert-sync", "--user", ca], check=True, capture_output=True)

    pasta = tempfile.mkdtemp(prefix="valdaro-servidor-")
    chave, pedido, certificado = (os.path.join(pasta, n) for n in ("srv.key", "srv.csr", "srv.crt"))
    extensoes = os.path.join(pasta, "ext.cnf")
    with open(extensoes, "w") as f:
        f.write("subjectAltName=" + ",".join("DNS:" + h for h in HOSTS) +
                "\nextendedKeyUsage=serverAuth\n")
    openssl("req", "-new", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=" + HOSTS[0],
            "-keyout", chave, "-out", pedido)
    openssl("x509", "-req", "-in", pedido, "-CA", ca, "-CAkey", ca_chave, "-CAcreateserial",
            "-days", "365", "-extfile", extensoes, "-out", certificado)
    contexto = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    contexto.load_cert_chain(certificado, chave)
    return contexto


class Manipulador(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        self.send_response(200, "Connection established")
        self.end_headers()
        tunel = self.server.tls.wrap_socket(self.connection, server_side=True)
        # As requisições de dentro do túnel vêm com o caminho só; o host é o do CONNECT
        Manipulador(tunel, self.client_address, self.server)
        self.close_connection = True

    def do_GET(self):
        caminho = self.caminho()
        pasta = self.server.pasta
        if caminho.endswith("/ini.html"):
            return self.responder(200, ("<b>%s</b>" % API).encode(), "text/html")
        if "/setup/" in caminho:
            relativo = caminho.split("/setup/", 1)[1]
            arquivo = os.path.join(pasta, *relativo.split("/"))
            if os.path.isfile(arquivo):
                with open(arquivo, "rb") as f:
                    return self.responder(200, f.read(), "application/zip")
            if relativo.endswith(".zip") and os.path.isfile(arquivo[:-4]):
                return self.responder(200, zipar(arquivo[:-4]), "application/zip")
        nome = caminho.rsplit("/", 1)[-1]
        if nome in ("cef109.exe", "Acesso.exe") and os.path.isfile(os.path.join(pasta, nome)):
            with open(os.path.join(pasta, nome), "rb") as f:
                return self.responder(200, f.read(), "application/octet-stream")
        self.responder(404, b"nao encontrado", "text/plain")

    def do_POST(self):
        corpo = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if not self.caminho().endswith("/setup/verificar"):
            return self.responder(404, b"nao encontrado", "text/plain")
        if self.server.manutencao:
            pagina = "<html><body><h1>Servidor em manutenção</h1></body></html>".encode()
            return self.responder(200, pagina, "text/html; charset=utf-8")
        data = re.search(r"/Date\((-?\d+)\)/", json.loads(corpo)["DataModificacao"])
        lista = mudados(self.server.pasta, int(data.group(1)))
        texto = json.dumps(lista).replace("/Date(", "\\/Date(").replace(")/", ")\\/")
        self.responder(200, texto.encode(), "application/json; charset=utf-8")

    def caminho(self):
        return urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)

    def responder(self, status, corpo, tipo):
        self.send_response(status)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(corpo)))
        self.end_headers()
        self.wfile.write(corpo)


def mudados(pasta, desde_ms):
    """The folder's files written after desde_ms, as SetupFile entries."""
    lista = []
    for raiz, _, arquivos in os.walk(pasta):
        for nome in sorted(arquivos):
            ms = int(os.path.getmtime(os.path.join(raiz, nome)) * 1000)
            if ms <= desde_ms:
                continue
            relativo = os.path.relpath(raiz, pasta)
            lista.append({
                "Id": len(lista) + 1,
                "Path": "" if relativo == "." else relativo.replace("/", "\\"),
                "Nome": nome[:-4] if nome.endswith(".zip") else nome,
                "DataModificacao": "/Date(%d)/" % ms,
            })
    return lista


def zipar(arquivo):
    memoria = io.BytesIO()
    with zipfile.ZipFile(memoria, "w", zipfile.ZIP_DEFLATED) as z:
        z.write(arquivo, os.path.basename(arquivo))
    return memoria.getvalue()


def main():
    argumentos = argparse.ArgumentParser(description="Stand-in for the ValdaRo update servers")
    argumentos.add_argument("pasta")
    argumentos.add_argument("--porta", type=int, default=0)
    argumentos.add_argument("--manutencao", action="store_true")
    opcoes = argumentos.parse_args()

    servidor = ThreadingHTTPServer(("127.0.0.1", opcoes.porta), Manipulador)
    servidor.daemon_threads = True
    servidor.tls = preparar_certificado()
    servidor.pasta = os.path.abspath(opcoes.pasta)
    servidor.manutencao = opcoes.manutencao
    print("http_proxy=http://127.0.0.1:%d" % servidor.server_address[1], flush=True)
    servidor.serve_forever()


if __name__ == "__main__":
    main()
