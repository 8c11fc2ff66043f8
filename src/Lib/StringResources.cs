using System.Resources;

namespace VelroVel.WRC.Lib
{
	/// <summary>
	/// Reads the strings embedded in the assembly (Resources\Strings.resx) by name.
	/// </summary>
	internal class StringResources
	{
		private ResourceManager _manager = new ResourceManager("Strings", typeof(StringResources).Assembly);

		/// <summary>
		/// The string named key, or null when there is none.
		/// </summary>
		public string this[string key]
		{
			get { return _manager.GetString(key); }
		}
	}
}
