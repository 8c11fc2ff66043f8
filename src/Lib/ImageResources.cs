using System.Drawing;

namespace VelroVel.WRC.Lib
{
	/// <summary>
	/// Reads the icons embedded in the assembly (Resources\*.ico) by their file name.
	/// </summary>
	internal class ImageResources
	{
		public Icon this[string name]
		{
			get { return new Icon(typeof(ImageResources).Assembly.GetManifestResourceStream(name)); }
		}
	}
}
