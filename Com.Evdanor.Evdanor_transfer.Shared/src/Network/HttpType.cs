/*
 * Names eight HTTP request methods, one enum value per verb.
 */
namespace Com.Evdanor.Evdanor_transfer.Network
{
	public enum HttpType
	{
		Get,
		Post,
		Delete,
		Connect,
		Head,
		Put,
		Patch,
		Options
	}

}
