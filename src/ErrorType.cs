/*
 * Four error categories, from unauthorized access to general runtime errors.
 */
namespace Galaxy
{
	public enum ErrorType
	{
		UNAUTHORIZED_ACCESS,
		INVALID_ARGUMENT,
		INVALID_STATE,
		RUNTIME_ERROR
	}
}
