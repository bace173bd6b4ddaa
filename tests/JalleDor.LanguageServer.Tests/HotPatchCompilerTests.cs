using Xunit;
using JalleDor.LanguageServer.HotReload;

namespace JalleDor.LanguageServer.Tests;

public class HotPatchCompilerTests
{
    [Fact]
    public void A_null_conditional_call_named_like_a_component_member_compiles()
    {
        // ToString is a member of the component (from object), and here also the name after "?.".
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Counter.jalledor");
        var result = HotPatchCompiler.CompileJalledorPatch(
            "<span>@(count?.ToString())</span>\n@code {\n    State<int> count = new(0);\n}\n", file, null, explicitNamespace: "JalleDor.Example");

        Assert.True(result.Ok, result.Error);
    }
}
