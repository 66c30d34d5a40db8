/*
 * Starts one web server per test class on a background thread and waits for its port before the
 * tests post task batches over HTTP and poll their results. Results are read again and again until
 * no task is in status wait, because a batch can still be waiting after the POST answers. The
 * tests check totals and document numbers from the register, how one failed task turns the rest of
 * its batch into interrupted, rejected requests, unknown uuids, CORS and unknown paths. The last
 * class checks that a register disposed before use still answers with JSON.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace AtolWebService.Tests
{
    /// <summary>
    /// Один WebServer на все тесты, как его запускает Program (без App.config слушает порт 16732).
    /// </summary>
    public class WebServerFixture : IDisposable
    {
        private readonly WebServer webServer = new WebServer();

        public WebServerFixture()
        {
            // StartWebServer runs on its own background thread, so the constructor is not held by
            // it and the thread does not keep the test process alive.
            new Thread(webServer.StartWebServer) { IsBackground = true }.Start();
            // Polls by opening a TCP connection until one succeeds; after 10 seconds SpinUntil
            // returns false, the result is not checked, and a server that did not start shows up
            // later as failing requests.
            SpinWait.SpinUntil(() =>
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 16732))
                        return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, TimeSpan.FromSeconds(10));
        }

        public void Dispose()
        {
            webServer.Dispose();
        }
    }

    public class WebServerTests : IClassFixture<WebServerFixture>
    {
        /// <summary>
        /// The port must match the one the fixture waits for.
        /// </summary>
        private const string SERVER = "http://127.0.0.1:16732";
        private const string REQUESTS = SERVER + "/api/v2/requests";
        /// <summary>
        /// One static client is shared by every test in the class.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        private static Task<HttpResponseMessage> Post(string body)
        {
            return client.PostAsync(REQUESTS, new StringContent(body, Encoding.UTF8, "application/json"));
        }

        /// <summary>
        /// Читает результаты пакета, пока в нём есть задания в статусе wait.
        /// </summary>
        private static async Task<JArray> ReadResults(string uuid)
        {
            // Up to 100 reads 50 ms apart, about five seconds plus request time, before a
            // TimeoutException.
            for (int i = 0; i < 100; i++)
            {
                JArray results = (JArray)JObject.Parse(await client.GetStringAsync(REQUESTS + "/" + uuid))["results"];
                // All is true for an empty array, so a batch with no results returns on the first
                // read.
                if (results.All(x => (string)x["status"] != "wait"))
                    return results;
                await Task.Delay(50);
            }
            throw new TimeoutException("Batch '" + uuid + "' still waits");
        }

        internal static string[] Statuses(JArray results)
        {
            return results.Select(x => (string)x["status"]).ToArray();
        }

        [Fact]
        public async Task QueuedBatch_RunsOnRegister()
        {
            HttpResponseMessage response = await Post("{\"uuid\": \"sell-batch\", \"request\": [" +
                "{\"type\": \"sell\", \"items\": [{\"price\": 10.5, \"quantity\": 2}]}," +
                "{\"type\": \"sell\", \"items\": [{\"price\": 1.5, \"quantity\": 3}, {\"price\": 2, \"quantity\": 1}]}]}");
            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            Assert.Equal("sell-batch", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["uuid"]);

            JArray results = await ReadResults("sell-batch");
            Assert.Equal(new[] { "ready", "ready" }, Statuses(results));
            // 21 is 10.5 × 2 and 6.5 is 1.5 × 3 + 2 × 1, as the stub's processJson sums price
            // times quantity.
            Assert.Equal(21m, (decimal)results[0]["result"]["total"]);
            Assert.Equal(6.5m, (decimal)results[1]["result"]["total"]);
            // The stub's document counter goes up once per processed task, so two tasks of one
            // batch get consecutive numbers; the absolute value depends on tests that ran earlier
            // against the shared server.
            Assert.Equal((int)results[0]["result"]["fiscalDocumentNumber"] + 1, (int)results[1]["result"]["fiscalDocumentNumber"]);
        }

        [Fact]
        public async Task FailedTask_IsError_AndTheRestInterrupted()
        {
            // The second task has no type, so the stub throws while reading it and fails with code
            // 1; the first task has already finished as ready, and the third is reported as
            // interrupted.
            await Post("{\"uuid\": \"failed-batch\", \"request\": [{\"type\": \"sell\"}, {\"items\": []}, {\"type\": \"sell\"}]}");

            JArray results = await ReadResults("failed-batch");
            Assert.Equal(new[] { "ready", "error", "interrupted" }, Statuses(results));
            Assert.Equal(1, (int)results[1]["error"]["code"]);
            Assert.StartsWith("Неверное JSON-задание: нужен объект с полем \"type\"", (string)results[1]["error"]["description"]);
        }

        [Fact]
        public async Task RequestMistakes_AreRejected()
        {
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("not json")).StatusCode);
            // A batch with an empty request array is refused as well.
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("{\"uuid\": \"empty-batch\", \"request\": []}")).StatusCode);

            string batch = "{\"uuid\": \"repeated-batch\", \"request\": [{\"type\": \"sell\"}]}";
            Assert.Equal(HttpStatusCode.Created, (await Post(batch)).StatusCode);
            // The uuid stays known to the shared server, so posting the same body again is refused
            // with 409.
            Assert.Equal(HttpStatusCode.Conflict, (await Post(batch)).StatusCode);
        }

        [Fact]
        public async Task UnknownUuid_IsNotFound()
        {
            HttpResponseMessage response = await client.GetAsync(REQUESTS + "/unknown-batch");
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            Assert.Equal("Задача с идентификатором 'unknown-batch' не найдена", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["description"]);
        }

        [Fact]
        public async Task Options_AllowsCors_AndUnknownPathIsNotFound()
        {
            // OPTIONS on any path, even one with no handler, is expected to answer 204 with the
            // CORS header.
            HttpResponseMessage options = await client.SendAsync(new HttpRequestMessage(HttpMethod.Options, SERVER + "/any/path"));
            Assert.Equal(HttpStatusCode.NoContent, options.StatusCode);
            Assert.Equal("*", options.Headers.GetValues("Access-Control-Allow-Origin").Single());

            HttpResponseMessage unknown = await client.DeleteAsync(SERVER + "/any/path");
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            Assert.Equal("Страница не найдена", (string)JObject.Parse(await unknown.Content.ReadAsStringAsync())["description"]);
        }
    }

    public class AtolFiscalRegisterTests
    {
        [Fact]
        public void WithoutDriver_FirstTaskIsError_AndTheRestInterrupted()
        {
            AtolFiscalRegister atol = new AtolFiscalRegister();
            // GetJsonTasksResult is called after Dispose; the expected results show that it still
            // returns JSON instead of throwing, with the first task as an error and the rest as
            // interrupted.
            atol.Dispose();

            JArray results = (JArray)JObject.Parse(atol.GetJsonTasksResult(new[] { "{\"type\": \"sell\"}", "{\"type\": \"sell\"}" }))["results"];
            Assert.Equal(new[] { "error", "interrupted" }, WebServerTests.Statuses(results));
            Assert.Equal("Драйвер АТОЛ не установлен", (string)results[0]["error"]["description"]);
        }
    }
}
