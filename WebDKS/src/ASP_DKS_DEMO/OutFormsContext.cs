namespace WebDKS
{
    using System;
    using System.Data;

    [Serializable]
    public class OutFormsContext
    {
        public string LinkSf { get; set; }

        public string SelectedCode { get; set; }
        public DataTable Codes { get; set; }

        public string SelectedPeriodsCodes { get; set; }
        public DataTable Periods { get; set; }

        public string SelectedColumnsCodes { get; set; }
        public DataTable Columns { get; set; }

        public OutFormsModes Mode { get; set; }
    }
}
