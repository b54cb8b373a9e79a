namespace WebDKS {
    
    
    public partial class DownloadDocs {
        
        /// <summary>
        /// Form1 control.
        /// </summary>
        /// <remarks>
        /// Автоматически созданное поле.
        /// Для изменения объявления переместите поле из файла конструктора в файл кода.
        /// </remarks>
        protected global::System.Web.UI.HtmlControls.HtmlForm Form1;
        
        /// <summary>
        /// lbStatus control.
        /// </summary>
        /// <remarks>
        /// Автоматически созданное поле.
        /// Для изменения объявления переместите поле из файла конструктора в файл кода.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label lbStatus;
        
        /// <summary>
        /// dgExportDocs control.
        /// </summary>
        /// <remarks>
        /// Автоматически созданное поле.
        /// Для изменения объявления переместите поле из файла конструктора в файл кода.
        /// </remarks>
        protected global::System.Web.UI.WebControls.DataGrid dgExportDocs;
        
        /// <summary>
        /// all control.
        /// </summary>
        /// <remarks>
        /// Автоматически созданное поле.
        /// Для изменения объявления переместите поле из файла конструктора в файл кода.
        /// </remarks>
        protected global::System.Web.UI.WebControls.HyperLink all;
        
        /// <summary>
        /// btnSend control.
        /// </summary>
        /// <remarks>
        /// Автоматически созданное поле.
        /// Для изменения объявления переместите поле из файла конструктора в файл кода.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Button btnSend;
        
        /// <summary>
        /// Label1 control.
        /// </summary>
        /// <remarks>
        /// Автоматически созданное поле.
        /// Для изменения объявления переместите поле из файла конструктора в файл кода.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label Label1;
        
        /// <summary>
        /// tbUser control.
        /// </summary>
        /// <remarks>
        /// Автоматически созданное поле.
        /// Для изменения объявления переместите поле из файла конструктора в файл кода.
        /// </remarks>
        protected global::System.Web.UI.WebControls.TextBox tbUser;
        
        /// <summary>
        /// tbPassword control.
        /// </summary>
        /// <remarks>
        /// Автоматически созданное поле.
        /// Для изменения объявления переместите поле из файла конструктора в файл кода.
        /// </remarks>
        protected global::System.Web.UI.WebControls.TextBox tbPassword;
        
        /// <summary>
        /// dgAttachments control.
        /// </summary>
        /// <remarks>
        /// Автоматически созданное поле.
        /// Для изменения объявления переместите поле из файла конструктора в файл кода.
        /// </remarks>
        protected global::System.Web.UI.WebControls.DataGrid dgAttachments;
        
        /// <summary>
        /// lbAddFile control.
        /// </summary>
        /// <remarks>
        /// Автоматически созданное поле.
        /// Для изменения объявления переместите поле из файла конструктора в файл кода.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label lbAddFile;
        
        /// <summary>
        /// UploadedFile control.
        /// </summary>
        /// <remarks>
        /// Автоматически созданное поле.
        /// Для изменения объявления переместите поле из файла конструктора в файл кода.
        /// </remarks>
        protected global::System.Web.UI.HtmlControls.HtmlInputFile UploadedFile;
        
        /// <summary>
        /// btnAdd control.
        /// </summary>
        /// <remarks>
        /// Автоматически созданное поле.
        /// Для изменения объявления переместите поле из файла конструктора в файл кода.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Button btnAdd;
        
        /// <summary>
        /// minfinAccount control.
        /// </summary>
        /// <remarks>
        /// Автоматически созданное поле.
        /// Для изменения объявления переместите поле из файла конструктора в файл кода.
        /// </remarks>
        protected global::System.Web.UI.HtmlControls.HtmlTableRow minfinAccount;
        
        /// <summary>
        /// Label2 control.
        /// </summary>
        /// <remarks>
        /// Автоматически созданное поле.
        /// Для изменения объявления переместите поле из файла конструктора в файл кода.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label Label2;
        
        /// <summary>
        /// lbResult control.
        /// </summary>
        /// <remarks>
        /// Автоматически созданное поле.
        /// Для изменения объявления переместите поле из файла конструктора в файл кода.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label lbResult;
    }
}
