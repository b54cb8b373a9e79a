namespace ASP
{
    // Класс, который ASP.NET порождает из Global.asax (модель Web Site); на него ссылаются свойства
    // ApplicationInstance страниц DownloadDocs, EditReport, Report2, doc_eod_save. Чтобы приведение
    // (ASP.global_asax)Context.ApplicationInstance удавалось, Global.asax сайта наследует этот класс:
    // <%@ Application ClassName="DKSApplication" Inherits="ASP.global_asax" %> (без ClassName Mono
    // назовёт свой класс тоже ASP.global_asax и не скомпилирует его: CS0146).
    public class global_asax : WebDKS.Global
    {
    }
}
