/*
 * Lists two pixel channel orders with no explicit values, so BGR is 0 and RGB is 1.
 */
namespace BriroRex
{
	public enum EPixelFormat
    {
	    BGR,
	    RGB
    }
}
