/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
using System.Drawing.Imaging;

namespace CoyoteProjector
{
	class EmptyHelper
	{
		public EmptyHelper()
		{
		}
	}
}
