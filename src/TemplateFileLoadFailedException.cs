using System;

namespace Rendario.Applications.Perseus.LayerManager
{
	/// <summary> Failed to import templates (*.map.templates) file.
	/// </summary>
	public class TemplateFileLoadFailedException : Exception
	{
		/// <summary>
		/// Carries a fixed, user-facing message, so callers can show it directly without building
		/// their own text.
		/// </summary>
		public TemplateFileLoadFailedException()
			: base("Import failed. Please make sure the provided file contains valid exported Maps templates.")
		{ }
	}
}
