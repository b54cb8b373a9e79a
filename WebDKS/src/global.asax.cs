using System.Web;
using System.Web.SessionState;

namespace WebDKS
{
	/// <summary>
	/// Класс приложения.
	/// </summary>
	public class Global : System.Web.HttpApplication
	{
	}
}
