<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="cadenaoriginal_3_3.xslt"/>
  <xsl:variable name="certificado" select="'Cert'"/>
</xsl:stylesheet>
