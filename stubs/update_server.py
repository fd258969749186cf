# 代用品: メーカーの更新サーバーの代わり。127.0.0.1 だけで待ち受け、http_proxy として使う。
# HTTPS は CONNECT で受け、自己署名の証明書を 信頼フォルダ の Mono 証明書ストアに入れる。
# プログラムは XDG_CONFIG_HOME=信頼フォルダ で起動する。
# 使い方: python3 update_server.py ポート 最新ビルド 信頼フォルダ
import http.server, io, os, ssl, subprocess, sys, tempfile, zipfile

here = os.path.dirname(os.path.abspath(__file__))
port, latest, trust = int(sys.argv[1]), sys.argv[2], os.path.abspath(sys.argv[3])
os.makedirs(trust, exist_ok=True)
cert, key = os.path.join(trust, "cert.pem"), os.path.join(trust, "key.pem")
if not os.path.exists(cert):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=www.updates.example",
                    "-addext", "subjectAltName=DNS:www.updates.example", "-keyout", key, "-out", cert], check=True, capture_output=True)
    subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True, env=dict(os.environ, XDG_CONFIG_HOME=trust))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)


class Handler(http.server.BaseHTTPRequestHandler):
    def do_CONNECT(self):
        # トンネルを開き、同じ接続で TLS の要求を受ける
        self.send_response(200)
        self.end_headers()
        self.request = context.wrap_socket(self.request, server_side=True)
        self.setup()
        self.close_connection = False

    def do_GET(self):
        if "LatestVersion.php" in self.path:
            body = latest.encode()
        elif self.path.endswith("/AutoUpdate.zip"):
            # その場で更新プログラムをビルドし、一つの最上位フォルダに入れて zip にする
            with tempfile.TemporaryDirectory() as tmp:
                exe = os.path.join(tmp, "AutoUpdate.exe")
                subprocess.run(["mcs", "-out:" + exe, os.path.join(here, "AutoUpdate.cs")], check=True)
                buf = io.BytesIO()
                with zipfile.ZipFile(buf, "w") as z:
                    z.write(exe, "AutoUpdate/AutoUpdate.exe")
                body = buf.getvalue()
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.HTTPServer(("127.0.0.1", port), Handler).serve_forever()
