using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SelviNia.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void PortListShowsThePortAndSelectingItShowsIt()
        {
            using var bus = new Bus();
            Ui.Run(() => new Form1(), async form =>
            {
                var tree = Ui.Field<TreeView>(form, "tvPorts");
                TreeNode? node = null;
                await Ui.Until(() => (node = tree.Nodes.Cast<TreeNode>().SelectMany(r => r.Nodes.Cast<TreeNode>())
                    .FirstOrDefault(n => (string)n.Tag == bus.Port)) != null, "the port in the tree");
                Assert.Equal(bus.Port, node!.Text);
                tree.SelectedNode = node;
                await Ui.Until(() => Ui.Field<Label>(form, "lblStatus").Text == $"Selected: {bus.Port}", "the selected port in the status");
                await Task.Delay(1500);
                Assert.Equal(bus.Port, (string)tree.SelectedNode.Tag);
            });
        }
    }
}
