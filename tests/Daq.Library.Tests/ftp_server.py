# FTP server for the tests, on 127.0.0.1 over one folder (user daq, password secret), from
# Debian's python3-pyftpdlib. With a certificate path it serves FTPS with a self-signed
# certificate that it writes there (python3-openssl).
# Usage: ftp_server.py <root folder> <port> [<certificate file>]
import logging
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer

logging.basicConfig(level=logging.ERROR)
authorizer = DummyAuthorizer()
authorizer.add_user("daq", "secret", sys.argv[1], perm="elradfmw")
handler = FTPHandler
if len(sys.argv) > 3:
    from OpenSSL import crypto

    key = crypto.PKey()
    key.generate_key(crypto.TYPE_RSA, 2048)
    certificate = crypto.X509()
    certificate.get_subject().CN = "localhost"
    certificate.set_serial_number(1)
    certificate.gmtime_adj_notBefore(0)
    certificate.gmtime_adj_notAfter(86400)
    certificate.set_issuer(certificate.get_subject())
    certificate.set_pubkey(key)
    certificate.sign(key, "sha256")
    with open(sys.argv[3], "wb") as pem:
        pem.write(crypto.dump_privatekey(crypto.FILETYPE_PEM, key))
        pem.write(crypto.dump_certificate(crypto.FILETYPE_PEM, certificate))
    handler = TLS_FTPHandler
    handler.certfile = sys.argv[3]
    handler.tls_control_required = handler.tls_data_required = True
handler.authorizer = authorizer
FTPServer(("127.0.0.1", int(sys.argv[2])), handler).serve_forever()
