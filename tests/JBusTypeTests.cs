using JBusType;
using Xunit;

namespace Backend.Tests
{
    public class JBusTypeTests
    {
        [Fact]
        public void ParsesAndStringifiesValuesArraysObjectsAndBinary()
        {
            json value = json.parse("{\"s\":\"a\\\"b\",\"n\":3,\"f\":2.5,\"t\":true,\"z\":null,\"a\":[\"x\",300],\"b\":[1,2]}");

            Assert.Equal("a\"b", (string)value["s"]);
            Assert.Equal(3, (int)value["n"]);
            Assert.Equal(json_t.NumberFloat, value["f"].getType());
            Assert.True((bool)value["t"]);
            Assert.Equal(json_t.Null, value["z"].getType());
            Assert.Equal(json_t.Array, value["a"].getType());
            // Only the array holding 1 and 2 comes back as Binary; the one with a string and 300
            // stays Array. Both are written back as the same text they were read from.
            Assert.Equal(json_t.Binary, value["b"].getType());
            // A leading negative number must not turn the array into Binary, so it is written back
            // unchanged.
            Assert.Equal("[-1,2]", json.parse("[-1,2]").stringify(false));
            Assert.Equal("{\"s\":\"a\\\"b\",\"n\":3,\"f\":2.5,\"t\":true,\"z\":null,\"a\":[\"x\",300],\"b\":[1,2]}", value.stringify(false));
        }

        [Fact]
        public void ANumberThatEndsTheTextKeepsItsLastDigit()
        {
            // Each text ends right after its last digit, with nothing after it to end the number.
            Assert.Equal(42, JSON.parse("42").asInt32());
            Assert.Equal(2.5, JSON.parse("2.5").asDouble());
            Assert.Equal(-5, JSON.parse("-5").asInt32());
        }

        [Fact]
        public void ANodeHeldTwiceIsWrittenWithItsCommas()
        {
            // The same node is placed under two keys and twice in a list. Every placement must
            // still be written, with a separator before each one after the first.
            JSON five = new JSON(5);
            JSON obj = new JSON(json_t.Object);
            obj.asObject()["a"] = five;
            obj.asObject()["b"] = five;
            JSON list = new JSON(new System.Collections.Generic.List<JSON> { five, new JSON("x"), five });

            Assert.Equal("{\"a\":5,\"b\":5}", obj.stringify(false));
            Assert.Equal("[5,\"x\",5]", list.stringify(false));
        }

        [Fact]
        public void HandlesShareTheNodesTheyCameFrom()
        {
            json root = new json(json_t.Object);
            root["child"] = new json(json_t.Object);
            json child = root["child"];
            child["key"] = "v";
            // A default node becomes an Array on its first push_back.
            json list = new json();
            list.push_back("x");
            // Pushing an object into an object merges its members into root, after the existing
            // ones.
            root.push(json.parse("{\"more\":1}"));

            Assert.Equal("{\"child\":{\"key\":\"v\"},\"more\":1}", root.stringify(false));
            Assert.Equal(json_t.Array, list.getType());
            // Reading a missing key yields Null without adding the key.
            Assert.Equal(json_t.Null, root["missing"].getType());
            Assert.False(root.ContainsKey("missing"));
        }

        [Fact]
        public void RejectsMalformedText()
        {
            Assert.ThrowsAny<System.Exception>(() => JSON.parse("{\"a\":}"));
            Assert.ThrowsAny<System.Exception>(() => JSON.parse("[1,2"));
            Assert.ThrowsAny<System.Exception>(() => JSON.parse("\"open"));
            Assert.ThrowsAny<System.Exception>(() => JSON.parse("[1,-"));
        }

        [Fact]
        public void FactoryBuildsATreeByHandle()
        {
            JSONFactory factory = new JSONFactory();
            uint root = factory.getJSON();
            uint obj = factory.getJSONObject();
            uint name = factory.getJSON();
            // The null string is only a first value. The tree refers to name by handle, so the
            // later setJSONValue shows up in root.
            factory.setJSONString(name, null);
            factory.appendJSONObject(obj, "name", name);
            factory.setJSONObject(root, obj);
            factory.setJSONValue(name, "later");

            Assert.Equal("{\"name\":\"later\"}", factory.getJSON(root).stringify(false));
            // Appending a key that obj already holds throws instead of replacing it.
            Assert.Throws<System.ArgumentException>(() => factory.appendJSONObject(obj, "name", name));
        }
    }
}
