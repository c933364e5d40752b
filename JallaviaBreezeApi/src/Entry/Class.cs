/*
 * Holds a name, a color and an integer value; ToString lists them value first, separated by
 * commas.
 */
namespace Jallavia.Breeze.Api.Entry
{
    public class Class
    {
        public string Name { get; set; }
        public string Color { get; set; }
        public int Value { get; set; }

        public override string ToString()
        {
            return $"{Value}, {Name}, {Color}";
        }
    }
}
