/*
 * Configures MVC options so that JSON is handled by Newtonsoft.Json. It replaces all previously
 * registered output formatters with a single JsonResponseFormatter, and appends JSON Patch and
 * JSON input formatters that share the same serializer settings, character pool and object pool.
 * It also maps the "json" format to application/json and stops validation from descending into
 * JSON Patch documents and JToken values. The constructor only checks and stores its injected
 * dependencies; nothing is built until Configure runs.
 */
using VelraTro.Mvc.Internal;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.ObjectPool;
using Microsoft.Extensions.Options;
using System;
using System.Buffers;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNetCore.Mvc.Formatters
{
    /// <seealso cref="IConfigureOptions{MvcOptions}" />
    public class JsonApiOptionsSetup : IConfigureOptions<MvcOptions>
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly MvcNewtonsoftJsonOptions _jsonOptions;
        private readonly ArrayPool<char> _charPool;
        private readonly ObjectPoolProvider _objectPoolProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonApiOptionsSetup" /> class.
        /// </summary>
        /// <param name="loggerFactory">The logger factory.</param>
        /// <param name="jsonOptions">The options.</param>
        /// <param name="charPool">The character pool.</param>
        /// <param name="objectPoolProvider">The object pool provider.</param>
        /// <exception cref="ArgumentNullException"></exception>
        public JsonApiOptionsSetup(ILoggerFactory loggerFactory, IOptions<MvcNewtonsoftJsonOptions> jsonOptions, ArrayPool<char> charPool, ObjectPoolProvider objectPoolProvider)
        {
            if (jsonOptions is null) { throw new ArgumentNullException(nameof(jsonOptions)); }
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            // Only the options value is kept. Its SerializerSettings instance is shared by all
            // three formatters built in Configure.
            _jsonOptions = jsonOptions.Value;
            _charPool = charPool ?? throw new ArgumentNullException(nameof(charPool));
            _objectPoolProvider = objectPoolProvider ?? throw new ArgumentNullException(nameof(objectPoolProvider));
        }

        /// <inheritdoc />
        public void Configure(MvcOptions options)
        {
            // The patch formatter's logger also records the list of output formatters about to be
            // removed.
            var logger = _loggerFactory.CreateLogger<NewtonsoftJsonPatchInputFormatter>();

            logger.LogInformation($"Configure->OutputFormatters:{options.OutputFormatters.Select(f => f.GetType().FullName).ToString(SerializerFormat.Json)}");

            // Clearing removes every output formatter registered before this setup runs, so
            // JsonResponseFormatter is the only one left at that point.
            options.OutputFormatters.Clear();
            options.OutputFormatters.Add(new JsonResponseFormatter(_jsonOptions.SerializerSettings, _charPool, options, _loggerFactory));

            // Set up NewtonsoftJsonPatchInputFormatter
            options.InputFormatters.Add(new NewtonsoftJsonPatchInputFormatter(
                logger,
                _jsonOptions.SerializerSettings,
                _charPool,
                _objectPoolProvider,
                options,
                _jsonOptions));

            // Set up NewtonsoftJsonInputFormatter
            var newtonsoftLogger = _loggerFactory.CreateLogger<NewtonsoftJsonInputFormatter>();
            // Input formatters are appended rather than cleared, so any already registered come
            // first in selection order. The patch formatter sits ahead of the general Newtonsoft
            // one.
            options.InputFormatters.Add(new NewtonsoftJsonInputFormatter(
                newtonsoftLogger,
                _jsonOptions.SerializerSettings,
                _charPool,
                _objectPoolProvider,
                options,
                _jsonOptions));

            // Set up Mapping
            options.FormatterMappings.SetMediaTypeMappingForFormat("json", MediaTypeHeaderValues.ApplicationJson);

            // Suppress validation for various objet types which are known to ASP.NET Core runtime.
            options.ModelMetadataDetailsProviders.Add(new SuppressChildValidationMetadataProvider(typeof(IJsonPatchDocument)));
            // JToken is suppressed alongside IJsonPatchDocument so that validation does not walk
            // the child tokens of bound JSON values.
            options.ModelMetadataDetailsProviders.Add(new SuppressChildValidationMetadataProvider(typeof(JToken)));
        }
    }
}
