// Stand-in for the ServersideQoL mod's container signs: it writes a chest's sign text from a
// template, with the names of the chest's items in the content list. Not the real mod.
using System.Linq;
using System.Text.RegularExpressions;

namespace ServersideQoL.ContainerSigns
{
    public sealed class ContainerInventory
    {
        public ContainerInventory(Inventory inventory) { Inventory = inventory; }
        public Inventory Inventory { get; }
    }

    public sealed class ContainerState
    {
        private readonly ContainerInventory _inventory;
        public ContainerState(Inventory inventory) { _inventory = new ContainerInventory(inventory); }
        public ContainerInventory GetInventory() => _inventory;
    }

    public sealed class ContainerAndSignProcessor
    {
        private static readonly Regex ContentListPlaceholder = new Regex(@"\{ContentList\}");

        public string WriteSignText(string template, ContainerState containerState)
        {
            string EvaluateMatch(Match match) => "<i ls></i>" +
                string.Join("<br>", containerState.GetInventory().Inventory.GetAllItems()
                    .Select(item => Localization.instance.Localize(item.m_shared.m_name))) + "<i le></i>";
            return ContentListPlaceholder.Replace(template, EvaluateMatch);
        }
    }
}
