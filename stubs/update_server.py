# 代用品: メーカーの更新サーバーの代わり。127.0.0.1 だけで待ち受け、http_proxy として使う。
# 使い方: python3 update_server.py ポート 最新ビルド
import http.server, io, os, subprocess, sys, tempfile, zipfile

here = os.path.dirname(os.path.abspath(__file__))
port, latest = int(sys.argv[1]), sys.argv[2]


class Handler(http.server.BaseHTTPRequestHandler):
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
