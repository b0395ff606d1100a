/*
 * Runs each agent tool by wrapping a tool name and its parameters into one request, passing it to
 * ToolExecutor.ProcessTool inside the host's UI-thread call, and parsing the JSON string that
 * comes back. Each test owns its own TestHost, which is disposed afterwards, so documents, saved
 * files and Rhino objects do not carry over between tests. Nodes are named either by the Uid
 * returned when they are created or by a slider nickname. The assertions check the status, counts
 * and computed values in the responses.
 */
using System;
using System.IO;
using System.Linq;
using CyreTra.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyreTra.Tests
{
    /// <summary>
    /// The agent tools through ToolExecutor.ProcessTool on the host's UI thread, JSON in and JSON
    /// out, as CadToolDispatcher calls them, on the host stand-in's Grasshopper.
    /// </summary>
    public class GhToolsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for every fact, so each test starts with an empty host
        /// and its own Root folder.
        /// </summary>
        private readonly TestHost _test = new TestHost();

        public void Dispose() => _test.Dispose();

        /// <summary>
        /// The tool name goes under type and the arguments under params, with the caller tag agent.
        /// JObject.Parse throws unless the reply is a JSON object, which fails the test.
        /// </summary>
        private JObject Run(string tool, object parameters)
            => JObject.Parse(_test.Host.OnUiThread(() => MelratiaDependencyInjection.ToolExecutor.ProcessTool(
                new JObject { ["type"] = tool, ["params"] = JObject.FromObject(parameters) }, "agent")));

        private static object Port(string name) => new { PortName = name };

        /// <summary>
        /// Builds a slider with a 0 to 100 range. The nickname is what later edges and updates use
        /// as from_node or node.
        /// </summary>
        private static object Slider(string nickname, double value)
            => new { node_name = "Number Slider", node_type = "param", data = new { min = 0, max = 100, value, nickname } };

        /// <summary>
        /// Reads the first value of the first branch of the first output, so it suits single-result
        /// nodes such as Addition. A missing path throws instead of giving a default.
        /// </summary>
        private static double FirstValue(JObject output) => (double)output["outputs"][0]["branches"][0]["values"][0];

        [Fact]
        public void NodesAndWires_AreComputedFromTheirInputs()
        {
            Run("create_gh_doc", new { document_name = "sum" });
            var created = Run("create_gh_nodes", new { nodes = new object[]
            {
                Slider("a", 3), Slider("b", 4),
                new { node_name = "Addition", node_type = "component", x = 200, y = 0 }
            } });
            // applied keeps the order of the request, so index 2 is the Addition component.
            var add = (string)created["applied"][2]["node"]["Uid"];
            Assert.Equal("success", (string)Run("create_gh_edges", new { edges = new object[]
            {
                new { from_node = "a", from_port = Port("Number Slider"), to_node = add, to_port = Port("A") },
                new { from_node = "b", from_port = Port("Number Slider"), to_node = add, to_port = Port("B") }
            } })["status"]);
            // Sliders of 3 and 4 wired into A and B give 3 + 4 = 7.
            Assert.Equal(7, FirstValue(Run("read_gh_node_output", new { node = add })));

            Assert.Equal("success", (string)Run("update_gh_nodes", new { node = "a", data = new { value = 10 } })["status"]);
            // Setting slider a to 10 recomputes the downstream node without rewiring it: 10 + 4 =
            // 14.
            Assert.Equal(14, FirstValue(Run("read_gh_node_output", new { node = add })));

            Run("delete_gh_edge", new { from_node = "b", from_port = Port("Number Slider"), to_node = add, to_port = Port("B") });
            var inspected = Run("inspect_gh_node", new { node = add });
            // Removing b's wire leaves input B (index 1) with no source, while A keeps its one
            // source.
            Assert.Equal(0, (int)inspected["inputs"][1]["source_count"]);
            Assert.Equal(1, (int)inspected["inputs"][0]["source_count"]);

            // update_gh_edge moves the remaining wire from A to B.
            Run("update_gh_edge", new { from_node = "a", from_port = Port("Number Slider"), old_to_node = add, old_to_port = Port("A"), new_to_node = add, new_to_port = Port("B") });
            inspected = Run("inspect_gh_node", new { node = add });
            // After the move, A has no source and B holds a's wire, so the counts read 0 and then
            // 1.
            Assert.Equal(new[] { 0, 1 }, inspected["inputs"].Select(i => (int)i["source_count"]).ToArray());

            // One valid edge and one plain string give partial: the good entry is applied and the
            // malformed one is reported.
            Assert.Equal("partial", (string)Run("create_gh_edges", new { edges = new object[]
            {
                new { from_node = "b", from_port = Port("Number Slider"), to_node = add, to_port = Port("A") },
                "not an edge"
            } })["status"]);

            Assert.Equal("success", (string)Run("delete_gh_nodes", new { nodes = new[] { "a", "b" } })["status"]);
            // Deleting both sliders also removes their wires, so B is left with zero sources.
            Assert.Equal(0, (int)Run("inspect_gh_node", new { node = add })["inputs"][1]["source_count"]);
        }
    
        [Fact]
        public void Documents_SaveCloseReopenAndSwitch()
        {
            var first = Run("create_gh_doc", new { document_name = "first" });
            var second = Run("create_gh_doc", new { document_name = "second" });
            var firstId = (string)first["document_id"];
            // Creating a document saves it to disk straight away, and the close and reopen steps
            // below rely on that file.
            Assert.True(File.Exists((string)first["document_path"]));

            var info = Run("get_gh_doc_info", new { });
            Assert.Equal(new[] { "first", "second" }, info["all_documents"].Select(d => (string)d["document_name"]).OrderBy(n => n).ToArray());
            // The most recently created document becomes the active one.
            Assert.Equal("second", (string)info["active_document"][0]["document_name"]);

            Assert.Equal("first", (string)Run("set_active_doc", new { document_id = firstId })["document_name"]);
            Assert.Equal(firstId, (string)Run("get_gh_doc_info", new { })["active_document"][0]["document_id"]);

            Assert.Equal("success", (string)Run("close_gh_doc", new { document_id = firstId })["status"]);
            Assert.DoesNotContain(Run("get_gh_doc_info", new { })["all_documents"], d => (string)d["document_name"] == "first");

            // Reopening from the saved path brings back the closed document under its name.
            Assert.Equal("success", (string)Run("open_gh_doc", new { file_path = (string)first["document_path"] })["status"]);
            Assert.Contains(Run("get_gh_doc_info", new { })["all_documents"], d => (string)d["document_name"] == "first");

            var again = Run("create_gh_doc", new { document_name = "first" });
            // A name that is already taken gets the suffix _1 and its own file, so the earlier
            // file is not overwritten.
            Assert.Equal("first_1", (string)again["document_name"]);
            Assert.NotEqual((string)first["document_path"], (string)again["document_path"]);
        }

        [Fact]
        public void SearchedComponent_IsPlacedWithItsPlacementCode()
        {
            Run("create_gh_doc", new { document_name = "search" });
            var found = Run("search_gh_components", new { query = "Addition" });
            // Single fails the test unless the name query matches exactly one component.
            var guid = (string)found["components"].Single()["component_guid"];

            var exact = Run("search_gh_components", new { guid });
            var placementCode = (string)exact["components"][0]["placement_code"];
            Assert.Contains(guid, placementCode);

            var placed = Run("create_gh_node", new { node_name = "Addition", node_type = "component", placement_code = placementCode, x = 10, y = 20 });
            Assert.Equal("Addition", (string)placed["node"]["Name"]);
            // The guid confirms that placing by placement code produced the searched component.
            Assert.Equal(guid, (string)Run("inspect_gh_node", new { node = (string)placed["node"]["Uid"] })["component_guid"]);
            Assert.Equal(placementCode, (string)Run("find_gh_component", new { name = "Addition" })["placement_code"]);

            var home = Environment.GetEnvironmentVariable("HOME");
            // HOME points at the test Root so that, on systems where MyDocuments comes from HOME,
            // the catalogue file is written inside the test folder. The finally block restores
            // HOME even if an assert fails.
            Environment.SetEnvironmentVariable("HOME", _test.Root);
            try
            {
                Assert.Equal("success", (string)Run("get_gh_component_cataloge", new { })["status"]);
                var catalogue = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "gh_catalogue.json"));
                Assert.Contains("Construct Point", catalogue);
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", home);
            }
        }
    
        [Fact]
        public void ScriptPortsAndButton_AreChangedInPlace()
        {
            Run("create_gh_doc", new { document_name = "script" });
            var created = Run("create_gh_nodes", new { nodes = new object[]
            {
                new { node_name = "Script", node_type = "component" },
                new { node_name = "Button", node_type = "param" }
            } });
            var script = (string)created["applied"][0]["node"]["Uid"];
            var button = (string)created["applied"][1]["node"]["Uid"];

            // code_chars counts the characters of the source, and a = x + y has 9.
            Assert.Equal(9, (int)Run("set_gh_script_code", new { node = script, code = "a = x + y" })["code_chars"]);
            var ports = Run("set_gh_node_ports", new { node = script, operations = new object[]
            {
                new { action = "add", side = "input", name = "z", type_hint = "point" },
                new { action = "rename", side = "input", index = 0, name = "first" }
            } });
            // A new Script starts with inputs x and y. Adding z makes 3, and the rename changes
            // only index 0.
            Assert.Equal(3, (int)ports["final_input_count"]);
            var inputs = Run("inspect_gh_node", new { node = script })["inputs"];
            Assert.Equal(new[] { "first", "y", "z" }, inputs.Select(i => (string)i["name"]).ToArray());

            Assert.Equal("success", (string)Run("create_gh_edge", new { from_node = button, from_port = Port("Button"), to_node = script, to_port = Port("z") })["status"]);
            Assert.Equal("success", (string)Run("trigger_gh_button", new { node = button })["status"]);
            // succeeded counts the edges removed, and the single wire made above gives 1.
            Assert.Equal(1, (int)Run("delete_gh_edges", new { edges = new object[] { new { from_node = button, from_port = Port("Button"), to_node = script, to_port = Port("z") } } })["succeeded"]);
            Assert.Equal("success", (string)Run("delete_gh_node", new { node = button })["status"]);
        }

        [Fact]
        public void TightBoxFrame_IsStoredOnTheRhinoObject()
        {
            // A point at (1,2,3) in the active Rhino document gives the frame an object to be
            // stored on.
            var id = Rhino.RhinoDoc.ActiveDoc.Objects.Add(new Rhino.Geometry.Point(new Rhino.Geometry.Point3d(1, 2, 3)), null);
            var set = Run("set_tight_bbox_frame", new { object_id = id, origin = new[] { 0, 0, 0 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } });

            Assert.Equal("set", (string)set["results"][0]["frame"]);
            var frame = JObject.Parse(Rhino.RhinoDoc.ActiveDoc.Objects.FindId(id).Attributes.GetUserString("MELRATIA_TIGHT_BBOX_FRAME"));
            // The stored z_axis comes from the two given axes: (1,0,0) and (0,1,0) give (0,0,1),
            // which matches their cross product.
            Assert.Equal(new[] { 0.0, 0.0, 1.0 }, frame["z_axis"].Select(v => (double)v).ToArray());
            // A y axis parallel to the x axis cannot form a frame, so an error message comes back
            // and no frame is stored.
            Assert.Contains("Provide origin", (string)Run("set_tight_bbox_frame", new { object_id = id, origin = new[] { 0, 0, 0 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 2, 0, 0 } })["error"]);
        }

        [Fact]
        public void Failures_ComeBackAsClassifiedErrors()
        {
            var doc = Run("create_gh_doc", new { document_name = "errors" });
            var script = (string)Run("create_gh_node", new { node_name = "Script", node_type = "component" })["node"]["Uid"];

            // An unknown node gives status error instead of throwing out of ProcessTool.
            Assert.Equal("error", (string)Run("read_gh_node_output", new { node = "missing" })["status"]);
            // Index 9 lies beyond the default inputs, so it is out of range.
            Assert.Equal("PortIndexOutOfRange", (string)Run("set_gh_node_ports", new { node = script, operations = new object[] { new { action = "remove", side = "input", index = 9 } } })["error_type"]);
            // A random document id matches no open document, so the error is about the document
            // and not the node.
            Assert.Equal("DocumentNotFound", (string)Run("inspect_gh_node", new { node = script, document_id = Guid.NewGuid().ToString() })["error_type"]);
            Assert.Equal("FileNotFound", (string)Run("open_gh_doc", new { file_path = Path.Combine(_test.Root, "absent.gh") })["error_type"]);
            // Data fields that the node cannot apply are named in the message instead of being
            // silently dropped.
            Assert.Contains("no native handler for data field(s): colour", (string)Run("update_gh_nodes", new { node = script, data = new { colour = "red" } })["message"]);
        }
    }
}
