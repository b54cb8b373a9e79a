<?xml version="1.0" encoding="utf-8"?>
<!-- Узлы навигатора (web_navigator) в узлы дерева: текст, ссылка (Tag), код картинки, раскрытие, переход по щелчку -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/navigator">
    <Nodes>
      <xsl:for-each select="node">
        <Node Text="{@name}" Tag="{@link}" ImageUrl="{@image}" ShowExpand="{@children}" TargetUrl="javascript:OpenNode('{@link}')" />
      </xsl:for-each>
    </Nodes>
  </xsl:template>
</xsl:stylesheet>
