/*
 * Serializable settings for one chart series: type, defaulting to line, KBK, column and
 * organisation codes with names, Y field, color.
 */
using System;


namespace WebDKS
{
    [Serializable]
    public class ChartSerie
    {
        public string Type = "line";
        public string Kbk;
        public string KbkName;
        public string Col;
        public string ColName;
        public string Org;
        public string OrgName;
        public string YField;

        public int Color;
    }

}
