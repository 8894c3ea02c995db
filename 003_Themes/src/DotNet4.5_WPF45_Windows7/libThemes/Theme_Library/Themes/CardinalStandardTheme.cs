/*
 * Supplies static keys, made from this type plus a name, for looking up a window style and a
 * window template as resources.
 */
namespace Theme_Library
{
	public class CardinalStandardTheme
	{
		public CardinalStandardTheme() { }

		public static System.Windows.ComponentResourceKey WindowStyleA
		{
			get
			{
				// Each get builds a new key, but keys with the same type and name compare equal,
				// so lookups still match.
				return new System.Windows.ComponentResourceKey(typeof(CardinalStandardTheme), "WindowStyleA");
			}
		}

		public static System.Windows.ComponentResourceKey WindowTemplateA
		{
			get
			{
				return new System.Windows.ComponentResourceKey(typeof(CardinalStandardTheme), "WindowTemplateA");
			}
		}
	}
}
