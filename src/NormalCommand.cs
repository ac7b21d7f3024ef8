/*
 * Base class for commands that may run only after the connection has logged in.
 */
namespace DataMaxNet.Commands
{
	internal abstract class NormalCommand : UserCommand
	{
		public override bool CanExecute(UserConnection u)
		{
			return u.LoggedIn;
		}
	}
}
