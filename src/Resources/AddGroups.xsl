<?xml version="1.0" encoding="utf-8"?>
<!-- Turns a driver description into a RootDescription. Every kind that has children gets a
     group kind "MasterOpcToolkitGroup<kind>" that takes the same children and itself, so
     that children can be grouped under any such kind; the driver never sees the groups. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" indent="yes" />

  <xsl:template match="/Description">
    <RootDescription DisplayName="{@DisplayName}">
      <xsl:copy-of select="System" />
      <Aggregates>
        <xsl:copy-of select="Aggregates/Aggregate" />
      </Aggregates>
      <Kinds>
        <xsl:for-each select="Kinds/Kind">
          <Kind>
            <xsl:copy-of select="@*" />
            <xsl:copy-of select="Child" />
            <xsl:if test="Child">
              <Child Kind="MasterOpcToolkitGroup{@Name}" />
            </xsl:if>
            <xsl:copy-of select="Property" />
          </Kind>
        </xsl:for-each>
        <xsl:for-each select="Kinds/Kind[Child]">
          <Kind Name="MasterOpcToolkitGroup{@Name}" DisplayName="Группа">
            <xsl:copy-of select="Child" />
            <Child Kind="MasterOpcToolkitGroup{@Name}" />
            <Property Name="IsDaGroup" StandartKind="IsDaGroup" DefaultValue="true" Type="System.Boolean" />
            <Property Name="IsHdaGroup" StandartKind="IsHdaGroup" DefaultValue="true" Type="System.Boolean" />
          </Kind>
        </xsl:for-each>
      </Kinds>
    </RootDescription>
  </xsl:template>
</xsl:stylesheet>
