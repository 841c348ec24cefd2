/*
 * Lists the language settings for mod text, with Auto as the zero default.
 */
namespace ItemRoulette.Core
{
    public enum ModLanguage
    {
        Auto,
        English,
        Russian
    }
}
