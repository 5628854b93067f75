/*
 * Exposes Pardot as a marketing connector with a single "Prospect" data source. Every operation
 * goes through IPardotService, and InstanceId selects which stored credentials it uses. Field
 * names come from the service's prospect definition. CreateEntity first looks up a prospect by
 * email when the instance's stored UpdateEntity flag is set, and updates the match if one is
 * found. Otherwise it saves a prospect without an id. The submission-target overloads throw
 * NotSupportedException.
 */
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Internal;
using EPiServer.Marketing.Connector.Pardot.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Web;

namespace Episerver.Marketing.Connector.Pardot
{
    /// <summary>
    /// FormUrl names the route of the admin form served by
    /// PardotConnectorController.GetConnectorForm.
    /// </summary>
    [ConnectorDefinition(FormUrl = "Episerver.Marketing.Connector.Pardot/PardotConnector/getconnectorform")]
    public class PardotConnector : IMarketingConnector
    {
        private readonly IPardotService _pardotService;
        private readonly IAuthenticator _authenticator;
        public string Name { get; set; } = "Pardot";
        /// <summary>
        /// Always the same constant, which is also what the controller puts in ConnectorId.
        /// </summary>
        public Guid Id { get { return Constants.PardotConnectorId; } }
        public Guid InstanceId { get; set; }
        internal bool _updateEntity = true;

        public PardotConnector(IPardotService service, IAuthenticator authenticator)
        {
            _pardotService = service;
            _authenticator = authenticator;
        }

        /// <summary>
        /// Built on the first GetDataSources call and returned by every later call on this
        /// instance.
        /// </summary>
        List<ConnectorDataSource> _pardotDataSources;

        /// <summary>
        /// The id argument is not used, since there is only one data source. Each field's Id is its
        /// position in the definition list. For example, the keys [email, first_name] become fields
        /// 0 and 1.
        /// </summary>
        public IEnumerable<Field> GetDataSourceFields(long id)
        {
            var fields = new List<Field>();
            var prospectDef = _pardotService.GetProspectDefinition(InstanceId);
            for (int i = 0; i < prospectDef.Count; i++)
            {
                fields.Add(new Field { Id = i, Name = prospectDef[i].Key});
            }

            return fields;
        }

        public IEnumerable<ConnectorDataSource> GetDataSources()
        {
            if (_pardotDataSources == null)
            {
                _pardotDataSources = new List<ConnectorDataSource>()
                {
                    // There is no concept of marketing test lists, sub-prospect entity or Dynamic Content Zone in pardot. Use the prospect business object for marketing tests.
                    new ConnectorDataSource { Id = 0, Name = "Prospect", SubmissionTargets = new List<SubmissionTarget>()},
                };
            }

            return _pardotDataSources;
        }

        /// <summary>
        /// The dataSource argument is not used. The lookup is made on the "id" criterion through
        /// the internal GetEntity overload.
        /// </summary>
        public EntityProfile GetEntity(ConnectorDataSource dataSource, string entityId)
        {
            Dictionary<string, object> criteria = new Dictionary<string, object>()
            {
                {"id", entityId }
            };

            return GetEntity(criteria);
        }

        /// <summary>
        /// entityFields must contain "email", or the indexer throws KeyNotFoundException. When the
        /// UpdateEntity flag is off, no lookup is made and the empty profile leads straight to a
        /// save without an id. An EntityNotFoundException from the lookup is swallowed and also
        /// leaves the profile empty. Example: the lookup returns a profile with id "42", so
        /// UpdateEntity("42", ...) runs and saves with prospect id 42.
        /// </summary>
        public string CreateEntity(ConnectorDataSource dataSource, Dictionary<string, string> entityFields)
        {
            Dictionary<string, object> criteria = new Dictionary<string, object>()
            {
                {"email", entityFields["email"].ToString() }
            };

            EntityProfile profile = new EntityProfile();

            if (_authenticator.GetConnectorCredentials(InstanceId).GetBoolValue("UpdateEntity"))
            {
                try
                {
                    profile = GetEntity(criteria);
                }
                catch (Common.Exceptions.EntityNotFoundException) { /*this is expected when prospect does not exist*/ }
            }

            // An id that is empty or parses to 0 counts as no match. A non-numeric id makes
            // long.Parse throw.
            if (!String.IsNullOrWhiteSpace(profile.Id) && long.Parse(profile.Id) != 0)
            {
                // The id is taken from Fields["id"], which GetEntity fills from the same result
                // entry as profile.Id.
                return UpdateEntity(profile.Fields["id"], dataSource, entityFields);
            }

            return _pardotService.SaveProspect(InstanceId, entityFields);
        }

        /// <summary>
        /// Creating an entity through a submission target is not supported by this connector.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public string CreateEntity(SubmissionTarget submissionTarget, Dictionary<string, string> entityFields)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The stored credentials are read again on each call. When the UpdateEntity flag is off,
        /// entityId is ignored and the prospect is saved with the default id of 0, as in
        /// CreateEntity's save-without-id path. When the flag is on, entityId must parse as a long.
        /// </summary>
        public string UpdateEntity(string entityId, ConnectorDataSource dataSource, Dictionary<string, string> entityFields)
        {
            if (_authenticator.GetConnectorCredentials(InstanceId).GetBoolValue("UpdateEntity"))
            {
                return _pardotService.SaveProspect(InstanceId, entityFields, long.Parse(entityId));
            }

            return _pardotService.SaveProspect(InstanceId, entityFields);
        }

        /// <summary>
        /// Updating an entity through a submission target is not supported by this connector.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public string UpdateEntity(string entityId, SubmissionTarget submissionTarget, Dictionary<string, string> entityFields)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Logs in with the stored credentials of this InstanceId.
        /// </summary>
        internal bool TestCredentials()
        {
            return _pardotService.Login(InstanceId);
        }

        /// <summary>
        /// Logs in with the given credentials, which need not be stored yet.
        /// </summary>
        internal bool TestCredentials(ConnectorCredentials credentials)
        {
            return _pardotService.Login(credentials);
        }

        /// <summary>
        /// Any exception from the service, including those the response helper raises for error
        /// responses, is rethrown as EntityNotFoundException with the same message, wrapping the
        /// original. An empty result returns the newly constructed profile unchanged. A non-empty
        /// result must contain "id", or the lookup throws inside the try and is wrapped the same
        /// way. Fields gets its own copy of the result dictionary.
        /// </summary>
        internal EntityProfile GetEntity(Dictionary<string, object> lookupCriteria)
        {
            var profile = new EntityProfile();
            try
            {
                var results = _pardotService.GetProspect(InstanceId, lookupCriteria);
                if (results.Count > 0)
                {
                    profile = new EntityProfile
                    {
                        Id = results["id"],
                        Fields = new Dictionary<string, string>(results)
                    };
                }
            }
            catch (Exception ex)
            {
                throw new Common.Exceptions.EntityNotFoundException(ex.Message, ex);
            }
            return profile;
        }
    }
}
