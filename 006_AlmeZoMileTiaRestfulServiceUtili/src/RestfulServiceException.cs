/*
 * Carries a numeric response code with a result JSON string, which becomes the exception message.
 */
using System;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
	public class RestfulServiceException : ApplicationException
	{
		public int ResponseCode;
		public RestfulServiceException (int responseCode, string resultJson)
			: base (resultJson)
		{
			this.ResponseCode = responseCode;
		}
	}
}
