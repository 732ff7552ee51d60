/*
 * Empty class; data holds an instance of it as lensData.
 */
namespace ml_classes
{
    public class lensdata
    {
    }
}
