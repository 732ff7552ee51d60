/*
 * Pairs a frame number with a CountdownEvent so both travel together as one object.
 */
using System.Threading;

namespace ml_classes
{
    public class threaddata
    {
        public int frame { get; set; }
        public CountdownEvent CDEvent { get; set; }
    }
}
