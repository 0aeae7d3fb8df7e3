<?xml version="1.0" encoding="utf-8"?>
<!-- Merges a configuration saved by Mono (under /root/new, every section written out in full)
     into the file as it was (under /root/old): the file keeps its own sections and layout, and
     takes the appSettings as saved, which is where the server's code changes settings. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" indent="yes" encoding="utf-8" />

  <xsl:template match="/root">
    <configuration>
      <xsl:apply-templates select="old/node()" />
    </configuration>
  </xsl:template>

  <xsl:template match="old/appSettings" priority="1">
    <xsl:choose>
      <xsl:when test="/root/new/appSettings">
        <xsl:copy-of select="/root/new/appSettings" />
      </xsl:when>
      <xsl:otherwise>
        <xsl:copy-of select="." />
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="old/node()">
    <xsl:copy-of select="." />
  </xsl:template>
</xsl:stylesheet>
