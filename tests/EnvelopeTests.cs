/*
 * Checks, through services started by TestHost, that JSON answers arrive in the success envelope,
 * that transformers reshape data by attribute or by route, and that the OpenAPI document shows
 * envelopes and transformed shapes. Each test starts its own host for a config class and disposes
 * it at the end.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Hosting.Extensions;
using Xunit;

namespace TorroZo.Tests;

public class EnvelopeTests
{
    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public async Task AnswersComeInTheEnvelopeUnlessBypassed()
    {
        // TorroZoApiServiceConfig loses its Config suffix and resolves to
        // OeAppType.TorroZoApiService; these requests pass TestHost's token.
        await using var service = await TestHost.StartAsync<TorroZoApiServiceConfig>();
        var token = TestHost.Token();

        var ok = Parse(await service.GetStringAsync("/probe", token));
        var missing = await service.GetAsync("/probe/missing", token);
        var error = Parse(await missing.Content.ReadAsStringAsync());
        var plain = Parse(await service.GetStringAsync("/probe/plain", token));
        // The request sends NAME in upper case and the echo returns name, which shows
        // case-insensitive reading and camelCase writing.
        var echo = await service.SendAsync(HttpMethod.Post, "/probe/echo", token,
            request => request.Content = JsonContent.Create(new { id = 3, NAME = "Grace" }));

        // Order matters here: the envelope's anonymous type declares its members in this order,
        // and serialization keeps that order.
        Assert.Equal(["success", "data", "error", "errorCode", "timestamp"], ok.EnumerateObject().Select(p => p.Name));
        Assert.True(ok.GetProperty("success").GetBoolean());
        Assert.Equal("pong", ok.GetProperty("data").GetProperty("message").GetString());
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.False(error.GetProperty("success").GetBoolean());
        // This text comes from the 404 answer's string result, not from the reason phrase.
        Assert.Equal("no such customer", error.GetProperty("error").GetString());
        // Read without .data, because this endpoint bypasses the envelope.
        Assert.Equal("plain", plain.GetProperty("name").GetString());
        var echoed = Parse(await echo.Content.ReadAsStringAsync()).GetProperty("data");
        Assert.Equal(3, echoed.GetProperty("id").GetInt32());
        Assert.Equal("Grace", echoed.GetProperty("name").GetString());
    }

    [Fact]
    public async Task UseTorroZoApiGivesTheEnvelope()
    {
        // PlatformConfig gives OeAppType.Platform; no token is sent, and UseTorroZoApi alone has
        // to supply the envelope.
        await using var service = await TestHost.StartAsync<PlatformConfig>(
            services: builder => builder.Services.AddControllers().UseTorroZoApi());

        var answer = Parse(await service.GetStringAsync("/probe"));

        Assert.Equal("pong", answer.GetProperty("data").GetProperty("message").GetString());
    }

    [Fact]
    public async Task TransformerReshapesDataForItsContexts()
    {
        await using var service = await TestHost.StartAsync<TorroZoApiServiceConfig>(services: builder => builder.Services
            .AddModelTransformation()
            .AddModelTransformer<CustomerSummaryTransformer>()
            .ConfigureApiOutputFormatterWithTransformation());
        var token = TestHost.Token();

        // The three routes choose their context differently: an attribute identifier, GET plus a
        // route template, and a template that no transformer claims, so email survives in the last
        // one.
        var byAttribute = Parse(await service.GetStringAsync("/probe/customer", token)).GetProperty("data");
        var byRoute = Parse(await service.GetStringAsync("/probe/customers/5", token)).GetProperty("data");
        var untouched = Parse(await service.GetStringAsync("/probe/customers/5/full", token)).GetProperty("data");

        // Reshaped data holds only id and name, in that order.
        Assert.Equal(["id", "name"], byAttribute.EnumerateObject().Select(p => p.Name));
        Assert.Equal(["id", "name"], byRoute.EnumerateObject().Select(p => p.Name));
        Assert.Equal(5, byRoute.GetProperty("id").GetInt32());
        Assert.Equal("ada@example.com", untouched.GetProperty("email").GetString());
    }

    [Fact]
    public async Task OpenApiDocumentDescribesTheService()
    {
        // ObeliskConfig gives OeAppType.Obelisk, which IsApiApplication accepts, so the Swagger
        // middleware applies; the document is fetched without a token.
        await using var service = await TestHost.StartAsync<ObeliskConfig>(services: builder => builder.Services
            .AddModelTransformation()
            .AddModelTransformer<CustomerSummaryTransformer>());

        var document = Parse(await service.GetStringAsync("/swagger/v1/swagger.json"));

        Assert.Equal("TorroZo Obelisk API", document.GetProperty("info").GetProperty("title").GetString());
        Assert.Contains("## Response Transformations", document.GetProperty("info").GetProperty("description").GetString());
        Assert.Equal("bearer", document.GetProperty("components").GetProperty("securitySchemes")
            .GetProperty("Bearer").GetProperty("scheme").GetString());
        // Each customer endpoint's 200 schema must be the envelope with the transformed id and
        // name in data, and the operation must be tagged Diagnostics.
        foreach (var path in new[] { "/probe/customer", "/probe/customer-type" })
        {
            var operation = document.GetProperty("paths").GetProperty(path).GetProperty("get");
            var schema = Schema(path);
            Assert.Equal(["success", "data", "error", "errorCode", "timestamp"],
                schema.GetProperty("properties").EnumerateObject().Select(p => p.Name));
            Assert.Equal(["id", "name"], schema.GetProperty("properties").GetProperty("data")
                .GetProperty("properties").EnumerateObject().Select(p => p.Name));
            Assert.Equal("Diagnostics", operation.GetProperty("tags")[0].GetString());
        }
        // Local function used before its declaration, which C# allows; it reads the GET
        // operation's 200 application/json schema.
        JsonElement Schema(string path) => document.GetProperty("paths").GetProperty(path).GetProperty("get")
            .GetProperty("responses").GetProperty("200").GetProperty("content").GetProperty("application/json").GetProperty("schema");
        Assert.Equal(["success", "data", "error", "errorCode", "timestamp"],
            Schema("/probe/badge").GetProperty("properties").EnumerateObject().Select(p => p.Name));
        // This endpoint's schema is a bare array of transformed items, with no envelope around it.
        Assert.Equal("array", Schema("/probe/customers").GetProperty("type").GetString());
        Assert.Equal(["id", "name"], Schema("/probe/customers").GetProperty("items").GetProperty("properties")
            .EnumerateObject().Select(p => p.Name));
    }
}
