/*
 * Mutable pair of velocity and force values passed to a sequence run; ToString gives text such as
 * "vel=2, force=20".
 */
namespace Flash.Module.Common
{
    public sealed class SequenceOverrides
    {
        public double Velocity { get; set; }
        
        public int Force { get; set; }
        
        public override string ToString()
        {
            return $"vel={Velocity}, force={Force}";
        }
    }
}
