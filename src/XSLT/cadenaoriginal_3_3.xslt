<?xml version="1.0" encoding="UTF-8"?>
<!-- Cadena original: "||", the value of every attribute of every element in document order,
     joined by "|", whitespace collapsed, without xsi:schemaLocation, the seal and the
     certificate, then "||". The other versions import this one and name their own seal. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="UTF-8"/>
  <xsl:variable name="sello" select="'Sello'"/>
  <xsl:variable name="certificado" select="'Certificado'"/>
  <xsl:template match="/">
    <xsl:text>|</xsl:text>
    <xsl:for-each select="//@*[name() != 'xsi:schemaLocation' and name() != $sello and name() != $certificado]">
      <xsl:text>|</xsl:text>
      <xsl:value-of select="normalize-space(.)"/>
    </xsl:for-each>
    <xsl:text>||</xsl:text>
  </xsl:template>
</xsl:stylesheet>
