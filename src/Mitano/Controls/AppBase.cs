namespace Mitano.Controls
{
	/// <summary>
	/// Base class of the settings objects that AppStore builds: its State, the recent files and
	/// window states, is stored with the settings and handed to AppStore.Init.
	/// </summary>
	public class AppBase : IHasFormState
	{
		public State State { get; set; }

		public AppBase()
		{
			State = new State();
		}

		public void InitFormState(AppStore AppStore)
		{
			AppStore.Init(State);
		}
	}
}
