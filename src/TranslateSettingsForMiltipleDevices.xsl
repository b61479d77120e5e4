<?xml version="1.0" encoding="utf-8"?>
<!-- Settings for a folder of devices: Settings.xml as it is, without the fields that belong to one device. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="Field[@DeviceUnique='true']"/>

  <xsl:template match="@*|node()">
    <xsl:copy>
      <xsl:apply-templates select="@*|node()"/>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
