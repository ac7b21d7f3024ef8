// Stand-in for the maker's registration server, a licence server that can't be had here. It always
// refuses: nothing in this build grants a licence.
namespace DataMaxNet
{
	internal static class RegistrationServer
	{
		/// <summary>
		/// Asks to register (or just check) a registration number; the answer is the refusal.
		/// </summary>
		public static Error CallHome(string number, bool register)
		{
			return Error.NotReg;
		}
	}
}
