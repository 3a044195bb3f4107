/*
 * Three logging levels, ordered from none through errors to all.
 */
namespace FileRecovery
{
	public enum LoggingLevel
	{
		None = 0,
		Errors = 1,
		All = 2
	}
}
