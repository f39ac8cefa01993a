/*
 * An exception type for database access failures that carries only a message.
 */
namespace AlmeZo.CALLEDOR.Utilities.DB
{
	public class DbAccessException : CalledorException
	{
		public DbAccessException(string message) : base(message) {}
	}
}
