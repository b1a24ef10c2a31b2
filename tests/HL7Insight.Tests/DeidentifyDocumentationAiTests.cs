/*
 * De-identification, documentation and the AI provider, through the services as the app joins them:
 * a workspace imported by ImportService, its messages streamed and scrubbed as the De-identify page
 * does, its documentation generated and rendered to DOCX and PDF, and ConfiguredAiService talking to
 * the chat-completions stand-in (stubs/AiChatServer) on a loopback port, then to a closed one.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using HL7Insight.App.Services;
using HL7Insight.App.Services.Ai;
using HL7Insight.Core.Deidentification;
using HL7Insight.Core.Export;
using HL7Insight.Core.Search;
using HL7Insight.Data.Entities;
using HL7Insight.Data.Repositories;

namespace HL7Insight.Tests;

public class DeidentifyDocumentationAiTests
{
    /// <summary>
    /// The first two messages share patient MRN1001 SMITH^JOHN and the third is MRN2002 DOE^JANE.
    /// Messages are split by "\n" and segments by "\r".
    /// </summary>
    private static async Task<Workspace> ImportedWorkspaceAsync(string name)
    {
        var file = Path.Combine(TestApp.NewFolder(), "feed.hl7");
        File.WriteAllText(file, string.Join("\n",
            "MSH|^~\\&|LAB|GH|EHR|CLINIC|20260601120000||ADT^A01|M1|P|2.5\rPID|1||MRN1001^^^GH^MR||SMITH^JOHN||19750312|M",
            "MSH|^~\\&|LAB|GH|EHR|CLINIC|20260601130000||ADT^A08|M2|P|2.5\rPID|1||MRN1001^^^GH^MR||SMITH^JOHN||19750312|M",
            "MSH|^~\\&|LAB|GH|EHR|CLINIC|20260602090000||ADT^A08|M3|P|2.5\rPID|1||MRN2002^^^GH^MR||DOE^JANE||19800101|F"));
        var workspace = await TestApp.Get<WorkspaceRepository>().CreateAsync(name, WorkspaceKind.Import);
        await TestApp.Get<ImportService>().ImportFilesAsync(workspace.Id, [file], null, CancellationToken.None);
        return workspace;
    }

    [Fact]
    public async Task A_workspace_is_deidentified_with_consistent_pseudonyms_and_a_mapping()
    {
        var workspace = await ImportedWorkspaceAsync("deid");
        // One engine is used for all three messages, so pseudonyms stay consistent across them.
        var engine = new DeidentificationEngine();
        var scrubbed = new List<string>();
        // An empty prefilter streams every message in the workspace. The index checks below rely
        // on the messages arriving in file order.
        await foreach (var (_, raw) in TestApp.Get<MessageRepository>().StreamCandidatesAsync(workspace.Id, new SqlPrefilter()))
            scrubbed.Add(engine.Deidentify(raw));

        Assert.Equal(3, scrubbed.Count);
        Assert.DoesNotContain(scrubbed, m => m.Contains("SMITH") || m.Contains("MRN1001") || m.Contains("DOE"));
        // Pseudonyms are numbered in order of first appearance. MRN1001 becomes MRN_001 in both of
        // its messages and MRN2002 becomes MRN_002, while the ^^^GH^MR components are kept.
        Assert.All(scrubbed.Take(2), m => Assert.Contains("|MRN_001^^^GH^MR||PATIENT_001", m));
        Assert.Contains("|MRN_002^^^GH^MR||PATIENT_002", scrubbed[2]);
        // Mappings record the whole name value but only the ID component of the identifier.
        var pairs = engine.Mappings.Select(m => (m.Original, m.Pseudonym)).ToList();
        Assert.Contains(("SMITH^JOHN", "PATIENT_001"), pairs);
        Assert.Contains(("MRN2002", "MRN_002"), pairs);

        // A version 2.7 message carrying a telephone in PID-13; its subscriber number must not
        // survive.
        var phone = engine.Deidentify("MSH|^~\\&|LAB|GH|EHR|CLINIC|20260601||ADT^A01|M4|P|2.7\rPID|1||||||||||||^PRN^PH^^1^555^8675309^22");
        Assert.DoesNotContain("8675309", phone);
    }

    [Fact]
    public async Task Documentation_is_generated_for_a_workspace_and_saved_as_docx_and_pdf()
    {
        var workspace = await ImportedWorkspaceAsync("docs");
        var markdown = await TestApp.Get<DocumentationService>().GenerateMarkdownAsync(workspace.Id, workspace.Name, true, 1);
        // LAB and EHR are the MSH-3 and MSH-5 values of the imported messages.
        Assert.Contains("# LAB → EHR Interface Documentation", markdown);
        Assert.Contains("## Segment reference", markdown);

        // A DOCX is a zip archive, and its body text sits in word/document.xml.
        using var zip = new ZipArchive(new MemoryStream(DocxExporter.Render(markdown)));
        using var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        Assert.Contains("Interface Documentation", reader.ReadToEnd());
        // Latin1 maps every byte to exactly one character, so the binary PDF can be searched as
        // text without losing bytes.
        var pdf = Encoding.Latin1.GetString(PdfExporter.Render(markdown, workspace.Name));
        Assert.StartsWith("%PDF", pdf);
        Assert.Contains("/Page", pdf);
    }

    [Fact]
    public async Task The_configured_provider_answers_from_the_chat_server_or_reports_its_failure()
    {
        _ = TestApp.Services; // the temporary data folder the settings live in
        var settings = new AppSettingsService();
        settings.Current.AiProvider = AiProviderKind.Ollama;
        // The base URL is set after construction and the call still reaches the server, so the
        // service reads settings at call time.
        var ai = new ConfiguredAiService(settings);

        // Port 0 lets the OS pick a free port; server.Urls reports the bound address once
        // StartAsync has finished.
        await using (var server = AiChatServer.ChatServer.Create(["--urls", "http://127.0.0.1:0"]))
        {
            await server.StartAsync();
            settings.Current.OllamaBaseUrl = server.Urls.First();
            var answer = await ai.TranslateNaturalLanguageQueryAsync("ORU^R01 results");
            // IsStub false shows the answer came from the server, not a built-in fallback.
            Assert.Equal(("MSH-9 = ORU^R01", false), (answer!.Text, answer.IsStub));
        }

        // A free loopback port is bound and then released, so nothing is listening there when the
        // call is made.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        settings.Current.OllamaBaseUrl = $"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}";
        closed.Stop();
        var failed = await ai.SummarizeInterfaceDocumentationAsync("# Spec");
        // The failure comes back as answer text naming the provider, not as an exception.
        Assert.StartsWith("AI provider call failed (Ollama", failed!.Text);
    }
}
