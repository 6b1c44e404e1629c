// Stand-in for the maker's Utilities.Designer library (not served): finds the Ventuz Designer's main form.
namespace Utilities.Designer
{
	public class Helper
	{
		static readonly Helper instance = new Helper();

		public static Helper GetInstance() { return instance; }

		public object GetMainForm() { return Ventuz.Designer.MainForm.Instance; }
	}
}
