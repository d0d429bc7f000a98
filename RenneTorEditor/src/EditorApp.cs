using System.Windows.Forms;

namespace RenneTor.Editor
{
	/// <summary>
	/// Starts the editor: registers the RenneTor assembly and opens the main window with one new scene.
	/// </summary>
	public static class EditorApp
	{
		public static EditorForm CreateMainWindow()
		{
			EngineApp.ApplicationType = EngineApp.ApplicationTypeEnum.Editor;
			AssemblyUtility.RegisterAssembly(typeof(Component_Entity).Assembly);
			var form = new EditorForm();
			EditorAPI.OpenNewScene("Scene");
			return form;
		}

		public static void Main()
		{
			Application.EnableVisualStyles();
			Application.Run(CreateMainWindow());
		}
	}
}
