/*
 * Codes for the receive table's input_type column; 80 is 실시간CMS.
 */
namespace TorlaTra
{
	class Receive
	{
		/// <summary>receive.input_type</summary>
		public enum input_type_e
		{
			실시간CMS = 80,
		}
	}
}
