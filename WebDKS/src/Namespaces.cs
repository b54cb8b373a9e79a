// Пространства имён, которые файлы проекта только подключают (using), ничего из них не используя:
// пустой internal-класс в каждом нужен лишь для того, чтобы пространство имён существовало.
namespace Keysystems.DKS
{
    /// <summary>
    /// Each namespace block needs its one empty internal class; without it the namespace does not
    /// exist and every using directive that names it stops compiling.
    /// </summary>
    internal class NamespaceAnchor { }
}
namespace Keysystems.KeyCell.Utilities
{
    internal class NamespaceAnchor { }
}
namespace Keysystems.RepMaker.PDFcompatible
{
    internal class NamespaceAnchor { }
}
namespace Keysystems.WEBDKS
{
    internal class NamespaceAnchor { }
}
namespace Keysystems.WebClient.Common
{
    internal class NamespaceAnchor { }
}
namespace Allabex.DKS
{
    internal class NamespaceAnchor { }
}
namespace Allabex.Repmaker
{
    internal class NamespaceAnchor { }
}
namespace OneZip
{
    internal class NamespaceAnchor { }
}
namespace Excel.Data
{
    internal class NamespaceAnchor { }
}
namespace WebDKS.Common
{
    internal class NamespaceAnchor { }
}
namespace WebDKS.WebReport
{
    internal class NamespaceAnchor { }
}
