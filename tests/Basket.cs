/*
 * Gives the workbench tests a plain target type: a basket holding an owner and a count. Its
 * constructors and methods take a string, an int, an int array and another basket, so each kind of
 * argument conversion can be checked.
 */
namespace Shop
{
    // Stands for a user's assembly: the tests load their own file into the workbench
    public class Basket
    {
        public string Owner { get; set; }
        public int Count { get; set; }
        public string Label
        {
            get { return Owner + ":" + Count; }
        }

        public Basket()
        {
            Owner = "none";
        }

        public Basket(string owner, int count)
        {
            Owner = owner;
            Count = count;
        }

        /// <summary>
        /// Takes the same parameters as the previous constructor in swapped order, so an argument
        /// list can fit one but not the other.
        /// </summary>
        public Basket(int count, string owner)
        {
            Owner = owner;
            Count = count;
        }

        public int Add(int n)
        {
            Count += n;
            return Count;
        }

        public int AddAll(int[] items)
        {
            foreach (int n in items)
                Count += n;
            return Count;
        }

        public string Rename(string owner)
        {
            Owner = owner;
            return Owner;
        }

        // takes the other basket's items; null takes nothing
        public int Take(Basket other)
        {
            if (other == null)
                return Count;
            Count += other.Count;
            // Emptying the other basket makes Take a move rather than a copy.
            other.Count = 0;
            return Count;
        }
    }
}
