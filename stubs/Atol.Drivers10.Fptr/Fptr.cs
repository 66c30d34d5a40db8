// Заглушка драйвера АТОЛ (Atol.Drivers10.Fptr) и самой ККТ: не драйвер АТОЛ и не касса.
// Содержит только то, что вызывает AtolWebService. Для работы с настоящей ККТ вместо этого
// проекта подключается Atol.Drivers10.Fptr.dll из установки драйвера АТОЛ.
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Atol.Drivers10.Fptr
{
    /// <summary>
    /// Imitates the driver and the register in memory: settings wait in one dictionary until
    /// applied, parameters are kept by id, and processJson, only while opened, echoes the task
    /// type, sums price times quantity over any items and numbers each reply from one counter
    /// shared by the instance.
    /// </summary>
    public interface IFptr
    {
        string version();
        void setSingleSetting(string key, string value);
        void applySingleSettings();
        int open();
        int close();
        void destroy();
        void setParam(int paramId, string value);
        string getParamString(int paramId);
        int processJson();
        int errorCode();
        string errorDescription();
    }

    public class Fptr : IFptr
    {
        public const int LIBFPTR_MODEL_ATOL_AUTO = 500;
        public const int LIBFPTR_PORT_COM = 0;
        public const int LIBFPTR_PORT_USB = 1;
        public const int LIBFPTR_PORT_TCPIP = 2;
        public const int LIBFPTR_PARAM_JSON_DATA = 65645;

        private readonly Dictionary<string, string> pendingSettings = new Dictionary<string, string>();
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        private readonly Dictionary<int, string> parameters = new Dictionary<int, string>();
        private bool opened;
        private int documentNumber;
        private int lastErrorCode;
        private string lastErrorDescription = string.Empty;

        public string version()
        {
            return typeof(Fptr).Assembly.GetName().Version.ToString();
        }

        public void setSingleSetting(string key, string value)
        {
            pendingSettings[key] = value;
        }

        public void applySingleSettings()
        {
            foreach (var setting in pendingSettings)
            {
                settings[setting.Key] = setting.Value;
            }
            pendingSettings.Clear();
        }

        /// <summary>
        /// Unlike the ATOL driver, which connects to the register using the applied settings, this
        /// stub's open only sets a flag and always succeeds.
        /// </summary>
        public int open()
        {
            opened = true;
            return Success();
        }

        public int close()
        {
            opened = false;
            return Success();
        }

        public void destroy()
        {
            opened = false;
        }

        public void setParam(int paramId, string value)
        {
            parameters[paramId] = value;
        }

        public string getParamString(int paramId)
        {
            return parameters.TryGetValue(paramId, out string value) ? value : string.Empty;
        }

        /// <summary>
        /// Выполняет JSON-задание из LIBFPTR_PARAM_JSON_DATA и кладёт туда же ответ ККТ.
        /// </summary>
        public int processJson()
        {
            if (!opened)
            {
                return Failure(2, "Соединение с ККТ не установлено");
            }

            JsonObject reply = new JsonObject();
            try
            {
                JsonObject task = JsonNode.Parse(getParamString(LIBFPTR_PARAM_JSON_DATA)).AsObject();
                reply["type"] = task["type"].GetValue<string>();

                if (task["items"] is JsonArray items)
                {
                    decimal total = 0;
                    foreach (JsonNode item in items)
                    {
                        total += item["price"].GetValue<decimal>() * item["quantity"].GetValue<decimal>();
                    }
                    reply["total"] = total;
                }
            }
            catch (Exception)
            {
                return Failure(1, "Неверное JSON-задание: нужен объект с полем \"type\", у позиций \"items\" - \"price\" и \"quantity\"");
            }

            reply["fiscalDocumentNumber"] = ++documentNumber;
            parameters[LIBFPTR_PARAM_JSON_DATA] = reply.ToJsonString();
            return Success();
        }

        public int errorCode()
        {
            return lastErrorCode;
        }

        public string errorDescription()
        {
            return lastErrorDescription;
        }

        private int Success()
        {
            lastErrorCode = 0;
            lastErrorDescription = string.Empty;
            return 0;
        }

        private int Failure(int code, string description)
        {
            lastErrorCode = code;
            lastErrorDescription = description;
            return -1;
        }
    }
}
