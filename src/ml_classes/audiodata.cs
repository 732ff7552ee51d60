/*
 * Empty class; data holds an instance of it as audioData.
 */
namespace ml_classes
{
    public class audiodata
    {
    }
}
