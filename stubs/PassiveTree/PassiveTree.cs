// Stand-in for the belt mod (PassiveTree), another program that the plug-in reflects on: the
// item's "pt.implicit" custom data ("a:1,food:2") holds its implicit values, food slots among them.
namespace PassiveTree
{
    public static class Belts
    {
        public static int FoodCells(ItemDrop.ItemData item) => Implicits.Value(item, new Implicits.Def { Id = "food" });
    }

    public static class Implicits
    {
        public class Def
        {
            public string Id;
        }

        /// <summary>The number written after "Id:", or 0.</summary>
        public static int Value(ItemDrop.ItemData item, Def def)
        {
            if (item.m_customData == null || !item.m_customData.TryGetValue("pt.implicit", out string data) || data == null) return 0;
            foreach (string pair in data.Split(','))
            {
                string[] kv = pair.Split(':');
                if (kv.Length == 2 && kv[0].Trim() == def.Id && int.TryParse(kv[1], out int value)) return value;
            }
            return 0;
        }
    }
}
