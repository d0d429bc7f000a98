using System;

namespace RenneTor.Editor
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			// Runs on this STA thread, so the editor UI gets its required apartment.
			EditorApp.Main();
		}
	}
}
