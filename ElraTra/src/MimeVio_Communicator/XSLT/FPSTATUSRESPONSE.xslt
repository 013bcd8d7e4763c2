<?xml version="1.0" encoding="utf-8"?>
<!-- A file processor's status: its balance is its instance power less its load. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/response">
    <Result>
      <Item type="FileProcessorStatus">
        <balance><xsl:value-of select="int[@name='instance_power'] - int[@name='load']"/></balance>
      </Item>
    </Result>
  </xsl:template>
</xsl:stylesheet>
