/*
 * Builds one object through the fluent JsonWriter and compares the text exactly. The expected text
 * has two-space indentation, a newline after each comma, escaped quotes, backslashes and newlines,
 * a null string written as null, and a null sequence written as an empty array.
 */
using Volund.Checking;
using Xunit;

namespace Volund.Tests;

/// <summary>The self-check report's JSON writer: separators, nesting, escapes and nulls.</summary>
public class ReportJsonTests
{
    [Fact]
    public void WritesNestedObjectsWithEscapesAndNulls()
    {
        string json = new JsonWriter().BeginObject()
            .Prop("schema", 2)
            .Prop("name", "a \"quoted\"\\path\n")
            .Prop("missing", (string)null!)
            .Prop("empty", (System.Collections.Generic.IEnumerable<string>)null!)
            .Name("services").BeginArray().Value("x").Value(true).EndArray()
            .EndObject().ToString();

        Assert.Equal("{\n  \"schema\": 2,\n  \"name\": \"a \\\"quoted\\\"\\\\path\\n\",\n  \"missing\": null,\n"
            + "  \"empty\": [],\n  \"services\": [\n    \"x\",\n    true\n  ]\n}", json);
    }
}
