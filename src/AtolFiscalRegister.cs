/*
 * Runs batches of JSON tasks on a fiscal register through the IFptr driver and reports them as one
 * JSON document. GetJsonTasksResult holds a lock for the whole batch, applies connection settings
 * from the app config, opens the driver, passes each task to processJson in order, then closes the
 * driver. Every driver call goes through PerformCommand, which turns a negative return code or an
 * exception into an ErrorInfo. The first failure stops the batch, and FillInterruptedTasks pads
 * the results so that each submitted task has an entry. Extensions adds JSON helpers and a suffix
 * trim.
 */
using Atol.Drivers10.Fptr;
using AtolWebService.Models;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;

namespace AtolWebService
{
    internal class AtolFiscalRegister : IDisposable
    {
        /// <summary>
        /// Driver handle created in the constructor. Once Disconnect sets it to null,
        /// CheckDriverInstalled makes every batch report the driver-missing error instead of
        /// calling the driver.
        /// </summary>
        private IFptr atol;
        private bool driverNotInstalled = false;
        /// <summary>
        /// Serialises GetJsonTasksResult calls. WebServer starts each batch on its own task, so
        /// this keeps a single batch between open and close at a time.
        /// </summary>
        private readonly object locker = new object();
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly string DRIVER_NOT_INSTALLED_ERROR = "Драйвер АТОЛ не установлен";

        public AtolFiscalRegister()
        {
            // A FileNotFoundException from creating the driver is rethrown with the fixed
            // driver-missing message, and any other exception is rethrown unchanged, so a
            // constructed instance always starts with a driver handle.
            try
            {
                atol = new Fptr();
                string version = atol.version();
                logger.Debug("AtolFiscalRegister initialized with driver version '" + version + "'");
            }
            catch (FileNotFoundException ex)
            {
                logger.Warn(ex, "Init AtolFiscalRegister throw exception");
                driverNotInstalled = true;
                throw new FileNotFoundException(DRIVER_NOT_INSTALLED_ERROR);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Init AtolFiscalRegister throw exception");
                throw;
            }
        }

        /// <summary>
        /// Установка настроек драйвера относительно приложения.
        /// </summary>
        private void SetDriverSettings()
        {
            // Runs before each open. An AtolConnectionType of TCP or COM selects that port with
            // its address or serial settings; any other value, including a missing one, falls back
            // to USB.
            string connectionType = ConfigurationManager.AppSettings["AtolConnectionType"];
            atol.setSingleSetting("Model", Fptr.LIBFPTR_MODEL_ATOL_AUTO.ToString());

            string log_text = "Atol connection settings: Type - " + connectionType;

            switch (connectionType)
            {
                case "TCP":
                    string atolAddress = ConfigurationManager.AppSettings["AtolAddressTCP"];
                    string atolPort = ConfigurationManager.AppSettings["AtolPortTCP"];
                    log_text += ", Address " + atolAddress + ", Port " + atolPort;

                    atol.setSingleSetting("Port", Fptr.LIBFPTR_PORT_TCPIP.ToString());
                    atol.setSingleSetting("IPAddress", atolAddress);
                    atol.setSingleSetting("IPPort", atolPort);
                    break;
                case "COM":
                    string serialPort = ConfigurationManager.AppSettings["AtolSerialPort"];
                    string atolBaud = ConfigurationManager.AppSettings["AtolBaudRate"];
                    log_text += ", COM " + serialPort + ", Baud " + atolBaud;

                    atol.setSingleSetting("Port", Fptr.LIBFPTR_PORT_COM.ToString());
                    atol.setSingleSetting("ComFile", serialPort);
                    atol.setSingleSetting("BaudRate", atolBaud);
                    break;
                default:
                    atol.setSingleSetting("Port", Fptr.LIBFPTR_PORT_USB.ToString());
                    break;
            }

            //set gRPC port
            string port_str = ConfigurationManager.AppSettings["gRPCport"];

            int port_int;
            // The gRPC server port is set only for a positive integer: "5000" is applied, "0" or
            // "-1" is only logged as disabled, and a missing or non-numeric value is logged as
            // invalid.
            if (Int32.TryParse(port_str, out port_int))
            {
                if (port_int > 0)
                {
                    atol.setSingleSetting("GrpcServerPort", port_str);
                    log_text += ", gRPC port is " + port_str;
                }
                else
                    log_text += ", gRPC port is " + port_str + ", disabled";
            }
            else
                log_text += ", gRPC port is " + port_str + ", invalid value";

            logger.Info(log_text);

            // Commits the values queued by the setSingleSetting calls above, so they are in place
            // when GetJsonTasksResult calls open.
            atol.applySingleSettings();
        }

        /// <summary>
        /// Builds one task entry by string concatenation: an optional error member, then the status
        /// as the lower-cased enum name, then the result. Result is inserted without quoting, so it
        /// must already be JSON text, and null or empty becomes null. Example: Status Ready with
        /// Result {"a":1} gives {"status": "ready","result": {"a":1}}.
        /// </summary>
        private string MakeJsonTaskResult(JsonTaskResult jsonTaskResult)
        {
            // JsonConvert.ToString yields the description as a quoted, escaped JSON string; the
            // trailing comma lets the status member follow.
            string errorJson = jsonTaskResult.Error == null ? string.Empty : string.Format("\"error\": {{\"code\" : {0}, \"description\" : {1}}},", jsonTaskResult.Error.Code, JsonConvert.ToString(jsonTaskResult.Error.Description));
            string statusJson = "\"status\": \"" + jsonTaskResult.Status.ToString().ToLower() + "\",";
            string resultJson = "\"result\": " + (string.IsNullOrEmpty(jsonTaskResult.Result) ? "null" : jsonTaskResult.Result);

            return "{" + errorJson + statusJson + resultJson + "}";
        }

        /// <summary>
        /// Adds the error entry for the task at errorIndex, then one interrupted entry for each
        /// later task, so the list ends with one entry per task. Example: five tasks failing at
        /// index 2 give two ready entries, the error entry, then two interrupted entries. When open
        /// fails, errorIndex is 0 and every task after the first is marked interrupted.
        /// </summary>
        private void FillInterruptedTasks(List<string> results, JsonTaskResult jsonTaskResult, int errorIndex, int tasksCount)
        {
            results.Add(MakeJsonTaskResult(jsonTaskResult));

            if (tasksCount - 1 == errorIndex)
                return;

            for (int i = errorIndex + 1; i < tasksCount; i++)
            {
                results.Add(MakeJsonTaskResult(new JsonTaskResult() { Status = eJsonTaskStatus.Interrupted }));
            }
        }

        /// <summary>
        /// Joins the entries with commas inside {"results":[...]}; an empty list gives
        /// {"results":[]}.
        /// </summary>
        private string GetResultJson(List<string> results)
        {
            StringBuilder resultBuilder = new StringBuilder();

            for (int i = 0; i < results.Count; i++)
            {
                resultBuilder.Append(results[i]);
                if (i < results.Count - 1)
                {
                    resultBuilder.Append(",");
                }
            }
            return string.Format("{{\"results\":[{0}]}}", resultBuilder);
        }

        /// <summary>
        /// Выполнить команду
        /// </summary>
        /// <param name="action"> Делегат выполнения действия</param>
        /// <param name="error"> Информация по ошибке</param>
        /// <param name="trace">Требовалось ли вести стандартный лог сообщений</param>
        private bool PerformCommand(Func<int> action, out ErrorInfo error, bool trace = false)
        {
            // Success leaves error null, so a caller reusing one variable across calls sees only
            // the outcome of its latest call.
            error = null;

            try
            {
                // Callers here use the default, so this logs at Debug; Method.Name is the driver
                // method's name, such as open or processJson.
                logger.Log(trace ? LogLevel.Trace : LogLevel.Debug, "PerformCommand with " + action.Method.Name);

                // The driver reports failure with a negative return value, and GetErrorInfo then
                // reads the details back from the driver.
                if (action.Invoke() < 0)
                {
                    error = GetErrorInfo();
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "An error occurred while PerformCommand");
                // Exceptions get code -1, with the driver method's name before the message, for
                // example "open: ...".
                error = new ErrorInfo() { Description = action.Method.Name + ": " + ex.Message, Code = -1 };
                return false;
            }
        }

        private ErrorInfo GetErrorInfo()
        {
            // Reads the code and description of the driver's last error. An empty description is
            // replaced by the fixed advice text, and if reading throws, code -1 is returned with
            // that same text.
            try
            {
                int errorCode = atol.errorCode();
                string errorDesc = atol.errorDescription();
                logger.Warn(string.Format("GetErrorInfo result ({0}) {1}", errorCode, errorDesc));
                //Если обратная связь не включена и возникла ошибка, то errorDescription может быть пустым
                string defaultError = "Непредвиденная ошибка библиотеки АТОЛ. Отключите кассу из розетки → Перезагрузите компьютер → Подключите кассу в розетку и включите кнопкой, если она есть → Повторите операцию";
                errorDesc = String.IsNullOrEmpty(errorDesc) ? defaultError : errorDesc;
                return new ErrorInfo(errorCode, errorDesc);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "An error occurred while GetErrorInfo");
                return new ErrorInfo(-1, "Непредвиденная ошибка библиотеки АТОЛ. Отключите кассу из розетки → Перезагрузите компьютер → Подключите кассу в розетку и включите кнопкой, если она есть → Повторите операцию");
            }
        }

        /// <summary>
        /// Выполнить JSON-задания на ККТ по очереди.
        /// </summary>
        /// <param name="tasks">JSON-задания</param>
        /// <returns>JSON с результатом каждого задания</returns>
        public string GetJsonTasksResult(string[] tasks)
        {
            // Created outside the lock but filled only inside it, either by the loop or by
            // FillInterruptedTasks.
            List<string> results = new List<string>();

            lock (locker)
            {
                ErrorInfo error = null;
                // Declared outside the loop so that after a break it still holds the failing
                // task's index. If the driver is missing or open fails, it stays 0.
                int index = 0;

                if (!CheckDriverInstalled(out string driverError))
                {
                    error = new ErrorInfo(-1, driverError);
                }
                else
                {
                    SetDriverSettings();

                    // If open fails, no task runs, close is not called, and error carries the open
                    // failure.
                    if (PerformCommand(atol.open, out error))
                    {
                        for (; index < tasks.Length; index++)
                        {
                            // Each task's JSON goes in, and its reply comes back, through the same
                            // LIBFPTR_PARAM_JSON_DATA parameter.
                            atol.setParam(Fptr.LIBFPTR_PARAM_JSON_DATA, tasks[index]);
                            if (!PerformCommand(atol.processJson, out error))
                                break;

                            results.Add(MakeJsonTaskResult(new JsonTaskResult() { Status = eJsonTaskStatus.Ready, Result = atol.getParamString(Fptr.LIBFPTR_PARAM_JSON_DATA) }));
                        }

                        // Runs after the loop whether it finished or broke. A close failure is
                        // logged by PerformCommand but does not change the results.
                        PerformCommand(atol.close, out ErrorInfo closeError);
                    }
                }

                // error is set when the driver is missing, open failed or a task failed; after a
                // full run it is null from the last successful processJson.
                if (error != null)
                    FillInterruptedTasks(results, new JsonTaskResult() { Status = eJsonTaskStatus.Error, Error = error }, index, tasks.Length);
            }

            return GetResultJson(results);
        }

        private bool CheckDriverInstalled(out string error)
        {
            if (driverNotInstalled || atol == null)
            {
                error = DRIVER_NOT_INSTALLED_ERROR;
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Закрывает соединение с драйвером ККТ.
        /// </summary>
        private void Disconnect()
        {
            logger.Debug("Disconnect atol started...");
            try
            {
                // destroy runs at most once, because later calls find the handle null and skip it.
                // Exceptions are only logged, so Dispose does not throw from here.
                atol?.destroy();
                atol = null;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "An error occurred while Disconnect atol");
            }

            logger.Debug("Disconnect atol end");
        }

        public void Dispose()
        {
            Disconnect();
        }
    }

    static class Extensions
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Indented output that by default keeps null and default values, writes no type names and
        /// writes enums by name; with enumAsString false, Converters is left null.
        /// </summary>
        public static string ToJson(this object value, bool ignoreNullValues = false, bool ignoreDefaultValue = false, bool autoTypeNameHandling = false, bool enumAsString = true)
        {
            return JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.Indented, new Newtonsoft.Json.JsonSerializerSettings()
            {
                NullValueHandling = ignoreNullValues ? Newtonsoft.Json.NullValueHandling.Ignore : Newtonsoft.Json.NullValueHandling.Include,
                DefaultValueHandling = ignoreDefaultValue ? Newtonsoft.Json.DefaultValueHandling.Ignore : Newtonsoft.Json.DefaultValueHandling.Include,
                TypeNameHandling = autoTypeNameHandling ? Newtonsoft.Json.TypeNameHandling.Auto : Newtonsoft.Json.TypeNameHandling.None,
                Converters = !enumAsString ? null : new List<JsonConverter>() { new Newtonsoft.Json.Converters.StringEnumConverter() }
            });
        }

        /// <summary>
        /// Any parse or conversion failure is logged with the input text and returns default(T),
        /// which is null for reference types, instead of throwing.
        /// </summary>
        public static T JsonToObject<T>(this string json, bool useAutoTypeNameHandling = false, bool ignoreNullValueHandling = false, bool ignoreDefaultValueHandling = false)
        {
            try
            {
                var settings = new JsonSerializerSettings()
                {
                    TypeNameHandling = useAutoTypeNameHandling ? TypeNameHandling.Auto : TypeNameHandling.None,
                    NullValueHandling = ignoreNullValueHandling ? NullValueHandling.Ignore : NullValueHandling.Include,
                    DefaultValueHandling = ignoreDefaultValueHandling ? DefaultValueHandling.Ignore : DefaultValueHandling.Include
                };
                return JsonConvert.DeserializeObject<T>(json, settings);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, string.Format("An error occurred while convert {0} to {1}", json, typeof(T)));
                return default(T);
            }
        }

        /// <summary>
        /// Removes value once from the end, and only when source ends with it. Example: "a.txt.txt"
        /// with ".txt" gives "a.txt", while "a.txt" with ".csv" is returned unchanged.
        /// </summary>
        public static string TrimEnd(this string source, string value)
        {
            if (!source.EndsWith(value))
            {
                return source;
            }
            return source.Remove(source.LastIndexOf(value));
        }
    }
}
