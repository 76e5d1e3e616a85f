/*
 * Declares an internal class whose static Initialize method does nothing.
 */
using System.Data.SqlClient;
using log4net;

internal class Module1
{
	internal static void Initialize()
	{
	}
}
