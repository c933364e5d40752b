/*
 * A list of factors that can be searched by uid, with one factor holder created together with the
 * list.
 */
namespace Jallavia.Breeze.Api.Entry.Factors
{
    public class BasicFactorWrapper : List<Factor>
    {
        public virtual Factor GetFactor(string uid)
        {
            foreach (var f in this)
            {
                // Returns the first match in list order, or null when no factor matches.
                if (f.Uid.Equals(uid))
                {
                    return f;
                }
            }
            return null;
        }

        public virtual FactorHolder FactorHolder
        {
            get;
        } = new FactorHolder();
    }
}
