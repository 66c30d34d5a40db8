/*
 * Serves an HTTP API that queues JSON task batches for the fiscal register and lets clients poll
 * for results. MainRequestHandler blocks on the listener on the calling thread and hands each
 * request to ProcessRequest, which answers on its own task. A POST to REQUEST_PATH stores a
 * placeholder of wait statuses under the request's uuid in resultDictionary, starts the batch on
 * the shared AtolFiscalRegister in the background, and replies 201. When the batch ends, its JSON
 * replaces the placeholder. A GET to REQUEST_PATH/{uuid} returns whatever is stored at that
 * moment, and every answer carries permissive CORS headers.
 */
using AtolWebService.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using NLog;
using NLog.LayoutRenderers.Wrappers;
using System.Linq;

namespace AtolWebService
{
    internal class WebServer : IDisposable
    {
        #region Variables

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Written by StopWebServer and read by the accept loop on another thread, hence volatile.
        /// </summary>
        private volatile bool keepGoing = true;
        private const string REQUEST_PATH = "/api/v2/requests";
        private readonly HttpListener listener;
        private bool stopRequested = false;
        private AtolFiscalRegister atol;
        private int webServerPort = DEFAULT_PORT;
        private const int DEFAULT_PORT = 16732;
        /// <summary>
        /// Maps each uuid to its results JSON. Request tasks and batch tasks write it concurrently,
        /// and entries are not removed, so a uuid stays taken for the life of the process.
        /// </summary>
        private ConcurrentDictionary<string, string> resultDictionary = new ConcurrentDictionary<string, string>();

        #endregion

        public WebServer()
        {
            try
            {
                // A missing or non-numeric WebServicePort falls back to DEFAULT_PORT. The + in the
                // prefix accepts requests for any host name on that port.
                string port = ConfigurationManager.AppSettings["WebServicePort"];
                webServerPort = Int32.TryParse(port, out int localPort) ? localPort : DEFAULT_PORT;
                string uri = $"http://+:{webServerPort}/";
                listener = new HttpListener
                {
                    Prefixes = { uri }
                };

                logger.Debug("Initialize WebServer with address '" + uri + "'");
                // Created here, so a missing driver makes construction of the whole server fail,
                // which Main logs as fatal.
                atol = new AtolFiscalRegister();
            }
            catch (Exception e)
            {
                logger.Error(e, "An error occurred while initialize WebServer");
                throw;
            }
        }

        public void StartWebServer()
        {
            logger.Debug("StartWebServer");
            keepGoing = true;

            // Blocks the caller until the accept loop ends.
            MainRequestHandler();
        }

        public void StopWebServer()
        {
            logger.Debug("StopWebServer");
            keepGoing = false;

            try
            {
                lock (listener)
                {
                    listener.Stop();
                }
            }
            catch (Exception e)
            {
                logger.Warn(e, "An error occurred while StopWebServer");
            }
        }

        /// <summary>
        /// Основной обработчик запросов
        /// </summary>
        private void MainRequestHandler()
        {
            listener.Start();

            // Any exception while accepting or dispatching is logged, and the loop then checks
            // keepGoing again.
            while (keepGoing)
            {
                try
                {
                    HttpListenerContext httpListenerContext = listener.GetContext(); /// ожидаем контекст запроса
                    ProcessRequest(httpListenerContext); /// независимо обрабатываем запрос
                }
                catch (Exception e)
                {
                    logger.Warn(e, "An error occurred while handle request.");
                }
            }
        }

        private void ProcessRequest(HttpListenerContext context)
        {
            // The handler runs on a task, so requests are answered concurrently and the loop
            // returns to GetContext at once. Disposing the response at the end of the using block
            // sends and closes it.
            Task.Factory.StartNew(() =>
			{
                using (HttpListenerResponse response = context.Response)
                {
                    try
                    {
                        logger.Debug($"WebServer: [{context.Request.HttpMethod}] '{context.Request.Url}'");

                        // Only an exact POST to REQUEST_PATH queues a batch, while GET matches any
                        // path starting with it and OPTIONS matches any path.
                        if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == REQUEST_PATH)
                        {
                            // Declare the Stream and Reader variables; 
                            // instantiate the Reader in a using block for automatic disposal.
                            using (StreamReader reader = new StreamReader(
                                  context.Request.InputStream, context.Request.ContentEncoding))
                            {
                                // Read JSON-formatted string from beginning to end.
                                string jsonString = reader.ReadToEnd();
                                JsonTaskRequest request = new JsonTaskRequest();
                                try
                                {
                                    JObject jObject = JObject.Parse(jsonString);
                                    // A missing uuid or request member makes GetValue return null,
                                    // so the access below throws, and that is answered with 400.
                                    JToken requestToken = jObject.GetValue("request");
                                    JToken uuidToken = jObject.GetValue("uuid");
                                    request.UUID = uuidToken.Value<string>();
                                    request.Requests = new List<string>();

                                    // Object items become their JSON text and string items their
                                    // plain contents. A request member that is not an array leaves
                                    // the list empty, which the check below rejects.
                                    if (requestToken.Type == JTokenType.Array)
                                    {
                                        JArray array = (JArray)requestToken;
                                        if (array?.Count > 0)
                                        {
                                            foreach (JToken item in array)
                                            {
                                                request.Requests.Add(item.ToString());
                                            }
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    // В случае ошибки Deserialize присылаем в ответе сообщение ошибки и код статуса 400.
                                    MakeErrorAnswer(response, "Не удалось преобразовать JSON запроса", 400);
                                    return;
                                }

                                if (request == null)
                                {
                                    MakeErrorAnswer(response, "Неверные параметры в запросе", 400);
                                    return;
                                }

                                // Example: {"uuid":"a","request":[]} or a body with an empty uuid
                                // is answered with 400, before anything is stored.
                                if (request.Requests == null || request.Requests.Count == 0 || string.IsNullOrEmpty(request.UUID))
                                {
                                    MakeErrorAnswer(response, "Неверные параметры в запросе. Не передан uuid или задачи для выполнения.", 400);
                                    return;
                                }

                                // Placeholder with one wait entry per task. For example, two tasks
                                // give {"results": [{"status" : "wait"},{"status" : "wait"}]},
                                // which GET returns until the batch finishes.
                                string results = string.Join(",", request.Requests.Select(x =>
                                {
                                    return "{\"status\" : \"wait\"}";
                                }).ToArray());

                                // TryAdd is atomic, so of two concurrent POSTs with the same uuid
                                // only one is queued. The other, and any later reuse of that uuid,
                                // gets 409.
                                if (!resultDictionary.TryAdd(request.UUID, "{\"results\": [" + results + "]}"))
                                {
                                    MakeErrorAnswer(response, "Задание с таким же uuid уже существует", 409);
                                    return;
                                }

                                // Not awaited: the 201 goes out at once, while the batch may still
                                // be waiting on AtolFiscalRegister's lock behind earlier batches.
                                // Its result overwrites the placeholder.
                                Task.Factory.StartNew(() =>
                                {
                                    string result = atol.GetJsonTasksResult(request.Requests.ToArray());
                                    resultDictionary[request.UUID] = result;
                                });

                                AddJsonToQueueResult queueResult = new AddJsonToQueueResult()
                                {
                                    UUID = request.UUID
                                };

                                // The body is {"uuid":"..."}, named by AddJsonToQueueResult's
                                // JsonProperty.
                                byte[] resultAsBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(queueResult));
                                response.StatusCode = 201;
                                response.ContentType = "application/json";
                                response.AddHeader("Access-Control-Allow-Origin", "*");
                                response.AddHeader("Access-Control-Allow-Methods", "*");
                                response.AddHeader("Access-Control-Allow-Headers", "*");
                                response.ContentLength64 = resultAsBytes.Length;
                                response.OutputStream.Write(resultAsBytes, 0, resultAsBytes.Length);
                                logger.Info("Atol web server: command result is " + (queueResult == null ? "<NULL>" : queueResult.ToJson(true)));
                            }
                        }
                        else if (context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath.StartsWith(REQUEST_PATH))
                        {
                            // Strips REQUEST_PATH and the surrounding slashes, so
                            // /api/v2/requests/abc/ gives abc.
                            string id = context.Request.Url.AbsolutePath.Replace(REQUEST_PATH, "").Trim('/');
                            if (!resultDictionary.ContainsKey(id))
                            {
                                logger.Debug("JSON Task with id '" + id + "' not found");
                                MakeErrorAnswer(response, "Задача с идентификатором '" + id + "' не найдена", 404);
                                return;
                            }

                            // Returns the placeholder while the batch runs and the final results
                            // afterwards, both with status 200; the per-task statuses tell them
                            // apart.
                            byte[] resultAsBytes = Encoding.UTF8.GetBytes(resultDictionary[id]);
                            response.StatusCode = 200;
                            response.ContentType = "application/json";
                            response.AddHeader("Access-Control-Allow-Origin", "*");
                            response.AddHeader("Access-Control-Allow-Methods", "*");
                            response.AddHeader("Access-Control-Allow-Headers", "*");

                            response.ContentLength64 = resultAsBytes.Length;
                            response.OutputStream.Write(resultAsBytes, 0, resultAsBytes.Length);
                        }
                        else if (context.Request.HttpMethod == "OPTIONS")
                        {
                            // Preflight answer for any path: 204 with the CORS headers and no
                            // body.
                            MakeOptionsAnswer(response, "No Content", 204);
                        }
                        else
                        {
                            MakeErrorAnswer(response, "Страница не найдена", 404);
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "An error occurred while process request [" + context.Request.HttpMethod + "] " + context.Request.Url.AbsolutePath);
                        // Unexpected errors become a 500 with the exception message in an
                        // ErrorInfo body.
                        MakeErrorAnswer(response, e.Message, 500);
                    }
                    finally
                    {
                        // Runs for every outcome, including the early returns, logging the final
                        // status code.
                        logger.Debug($"Request [{context.Request.HttpMethod}] {context.Request.Url.AbsolutePath} finished with status code '{response.StatusCode}'");
                    }
                }
			});
        }

        /// <summary>
        /// Используется для вывода ошибки запроса пользователю
        /// </summary>
        /// <param name="response">Ответ от сервера</param>
        /// <param name="message">Сообщение ошибки, которое будет выведено</param>
        /// <param name="code">Код ошибки</param>
        private static void MakeErrorAnswer(HttpListenerResponse response, string message, int code)
        {
            // The body uses ErrorInfo's code and description names, with code equal to the HTTP
            // status, e.g. {"code":404,"description":"..."}.
            ErrorInfo info = new ErrorInfo
            {
                Code = code,
                Description = message
            };

            byte[] resultAsBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(info));
            response.ContentType = "application/json";
            response.AddHeader("Access-Control-Allow-Origin", "*");
            response.AddHeader("Access-Control-Allow-Methods", "*");
            response.AddHeader("Access-Control-Allow-Headers", "*");
            response.ContentLength64 = resultAsBytes.Length;
            response.StatusCode = code;
            response.OutputStream.Write(resultAsBytes, 0, resultAsBytes.Length);
        }

        private static void MakeOptionsAnswer(HttpListenerResponse response, string message, int code)
        {
            // Sets headers and status only, and writes nothing to the body.
            response.ContentType = "application/json";
            response.AddHeader("Access-Control-Allow-Origin", "*");
            response.AddHeader("Access-Control-Allow-Methods", "*");
            response.AddHeader("Access-Control-Allow-Headers", "*");
            response.StatusCode = code;
        }

        // Stop() listener and free resources
        public void Dispose()
        {
            // Called by Main after the accept loop returns. It stops the listener first, then
            // closes it.
            logger.Info("Dispose");
            StopWebServer();
            listener?.Close();
        }
    }
}
