#!/usr/bin/env python3
"""Stand-in for the AssinaturaDigital SOAP web service (not to be had here).

Serves /integratools/AssinaturaDigital.asmx on 127.0.0.1: ?wsdl gives a SOAP 1.1 WSDL with the one
operation the program calls, buscaDocumentoCompressed(int codigo, int opcao) -> base64Binary; a POST
answers the zlib-compressed bytes of the file named <codigo> or <codigo>.<ext> in the folder given,
or a SOAP fault when there is none.

Usage: python3 stubs/assinatura_digital.py PORT FOLDER
"""
import base64, http.server, os, sys, zlib
import xml.etree.ElementTree as ET

NS = "http://tempuri.org/"
PATH = "/integratools/AssinaturaDigital.asmx"

WSDL = """<?xml version="1.0" encoding="utf-8"?>
<wsdl:definitions xmlns:wsdl="http://schemas.xmlsoap.org/wsdl/" xmlns:soap="http://schemas.xmlsoap.org/wsdl/soap/"
    xmlns:s="http://www.w3.org/2001/XMLSchema" xmlns:tns="{ns}" targetNamespace="{ns}">
  <wsdl:types>
    <s:schema elementFormDefault="qualified" targetNamespace="{ns}">
      <s:element name="buscaDocumentoCompressed">
        <s:complexType><s:sequence>
          <s:element minOccurs="1" maxOccurs="1" name="codigo" type="s:int"/>
          <s:element minOccurs="1" maxOccurs="1" name="opcao" type="s:int"/>
        </s:sequence></s:complexType>
      </s:element>
      <s:element name="buscaDocumentoCompressedResponse">
        <s:complexType><s:sequence>
          <s:element minOccurs="0" maxOccurs="1" name="buscaDocumentoCompressedResult" type="s:base64Binary"/>
        </s:sequence></s:complexType>
      </s:element>
    </s:schema>
  </wsdl:types>
  <wsdl:message name="buscaDocumentoCompressedSoapIn"><wsdl:part name="parameters" element="tns:buscaDocumentoCompressed"/></wsdl:message>
  <wsdl:message name="buscaDocumentoCompressedSoapOut"><wsdl:part name="parameters" element="tns:buscaDocumentoCompressedResponse"/></wsdl:message>
  <wsdl:portType name="AssinaturaDigitalSoap">
    <wsdl:operation name="buscaDocumentoCompressed">
      <wsdl:input message="tns:buscaDocumentoCompressedSoapIn"/>
      <wsdl:output message="tns:buscaDocumentoCompressedSoapOut"/>
    </wsdl:operation>
  </wsdl:portType>
  <wsdl:binding name="AssinaturaDigitalSoap" type="tns:AssinaturaDigitalSoap">
    <soap:binding transport="http://schemas.xmlsoap.org/soap/http"/>
    <wsdl:operation name="buscaDocumentoCompressed">
      <soap:operation soapAction="{ns}buscaDocumentoCompressed" style="document"/>
      <wsdl:input><soap:body use="literal"/></wsdl:input>
      <wsdl:output><soap:body use="literal"/></wsdl:output>
    </wsdl:operation>
  </wsdl:binding>
  <wsdl:service name="AssinaturaDigital">
    <wsdl:port name="AssinaturaDigitalSoap" binding="tns:AssinaturaDigitalSoap">
      <soap:address location="http://{host}{path}"/>
    </wsdl:port>
  </wsdl:service>
</wsdl:definitions>"""

ENVELOPE = """<?xml version="1.0" encoding="utf-8"?>
<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body>{}</soap:Body></soap:Envelope>"""


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path.lower() != PATH.lower() + "?wsdl":
            return self.send_error(404)
        self.answer(200, WSDL.format(ns=NS, host=self.headers["Host"], path=PATH))

    def do_POST(self):
        if self.path.lower() != PATH.lower():
            return self.send_error(404)
        body = ET.fromstring(self.rfile.read(int(self.headers["Content-Length"])))
        codigo = body.find(".//{%s}codigo" % NS).text.strip()
        nomes = [n for n in os.listdir(FOLDER) if os.path.splitext(n)[0] == codigo]
        if not nomes:
            fault = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>Documento {} não encontrado.</faultstring></soap:Fault>"
            return self.answer(500, ENVELOPE.format(fault.format(codigo)))
        with open(os.path.join(FOLDER, nomes[0]), "rb") as f:
            dados = base64.b64encode(zlib.compress(f.read())).decode("ascii")
        resposta = '<buscaDocumentoCompressedResponse xmlns="{}"><buscaDocumentoCompressedResult>{}</buscaDocumentoCompressedResult></buscaDocumentoCompressedResponse>'
        self.answer(200, ENVELOPE.format(resposta.format(NS, dados)))


if __name__ == "__main__":
    FOLDER = sys.argv[2]
    http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
