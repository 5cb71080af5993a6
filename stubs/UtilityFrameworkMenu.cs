/*
 * Stand-in for the optional menu mod whose settings the recorder reads by reflection.
 */
namespace UtilityFrameworkMenu
{
    public class MenuSettings
    {
        public bool breakRecorderLogic = true;
    }

    public class MenuMod
    {
        public static MenuSettings settings = new MenuSettings();
    }
}
