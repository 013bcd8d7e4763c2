<?xml version="1.0" encoding="utf-8"?>
<!-- The ES_PermissionsHandler answer: an item per indexed item with the ids of the users allowed on it. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/">
    <Result>
      <xsl:for-each select="//Result/Item">
        <Item id="{@id}">
          <user_ids>
            <xsl:for-each select="user">
              <xsl:value-of select="."/>
              <xsl:if test="position() != last()">,</xsl:if>
            </xsl:for-each>
          </user_ids>
        </Item>
      </xsl:for-each>
    </Result>
  </xsl:template>
</xsl:stylesheet>
