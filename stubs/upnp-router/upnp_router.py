#!/usr/bin/env python3
# Stand-in for a home router's UPnP Internet Gateway Device, for the server's NetworkConfiguration
# (port forwards). It listens on loopback only, serves the device description at /rootDesc.xml and
# answers the WANIPConnection SOAP actions AddPortMapping and DeletePortMapping, keeping the
# forwards in memory. It does no SSDP discovery. Each action is appended to the log file, one line:
#   ACTION NewExternalPort=... NewProtocol=... (the action's arguments in order)
# Usage: upnp_router.py [PORT] [LOGFILE]   (defaults 2869 and stdout)
import sys
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, HTTPServer

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 2869
LOG = sys.argv[2] if len(sys.argv) > 2 else None
SERVICE = "urn:schemas-upnp-org:service:WANIPConnection:1"
DESCRIPTION = """<?xml version="1.0"?>
<root xmlns="urn:schemas-upnp-org:device-1-0">
 <specVersion><major>1</major><minor>0</minor></specVersion>
 <device>
  <deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType>
  <friendlyName>Router stand-in</friendlyName>
  <deviceList><device>
   <deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType>
   <deviceList><device>
    <deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType>
    <serviceList><service>
     <serviceType>%s</serviceType>
     <serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>
     <controlURL>/ctl/IPConn</controlURL>
     <eventSubURL>/evt/IPConn</eventSubURL>
     <SCPDURL>/WANIPCn.xml</SCPDURL>
    </service></serviceList>
   </device></deviceList>
  </device></deviceList>
 </device>
</root>""" % SERVICE
forwards = {}


def log(line):
    if LOG:
        with open(LOG, "a") as f:
            f.write(line + "\n")
    else:
        print(line, flush=True)


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def reply(self, code, body, content_type="text/xml"):
        data = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path == "/rootDesc.xml":
            self.reply(200, DESCRIPTION)
        else:
            self.reply(404, "")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        action = self.headers.get("SOAPAction", "").strip('"').split("#")[-1]
        if self.path != "/ctl/IPConn":
            return self.reply(404, "")
        element = next(e for e in ET.fromstring(body).iter() if e.tag.endswith("}" + action))
        arguments = [(child.tag, child.text or "") for child in element]
        values = dict(arguments)
        key = (values.get("NewExternalPort"), values.get("NewProtocol"))
        if action == "AddPortMapping":
            forwards[key] = values
        elif action == "DeletePortMapping" and key in forwards:
            del forwards[key]
        elif action != "DeletePortMapping":
            return self.reply(500, "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault><faultstring>UPnPError</faultstring></s:Fault></s:Body></s:Envelope>")
        log(action + " " + " ".join("%s=%s" % a for a in arguments))
        self.reply(200, "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><u:%sResponse xmlns:u=\"%s\"/></s:Body></s:Envelope>" % (action, SERVICE))


HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
