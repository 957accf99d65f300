/*
 * The two supported display languages, with Thai as the default value.
 */
namespace Belvavio
{
    public enum Language { Thai, English }
}
