/*
 * Three detail levels, Wide, Medium and Narrow; Wide is value 0.
 */
namespace SmartSDR.UserControls
{
    public enum DetailLevel
    {
        Wide,
        Medium,
        Narrow
    }
}
