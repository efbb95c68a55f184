/*
 * Clears the default flag on every authorization record except the one that triggered the plugin,
 * so that record can stand as the only default. It first requires a licence record that marks the
 * product valid, and throws otherwise. It then fetches each authorization whose default flag is
 * set and updates every one whose Id differs from the triggering record. Work runs only at depth
 * 1, so the updates it issues do not make it run again on them.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;

namespace CreditCardProcessing_Plugin
{
    public class AuthorizationDefault : IPlugin
    {

        public void Execute(IServiceProvider serviceProvider)
        {

            #region "Declaration"

            IPluginExecutionContext _context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory _serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service acts as the calling user, so the query and the updates below run with
            // that user's permissions.
            IOrganizationService _service = _serviceFactory.CreateOrganizationService(_context.UserId); 
            ITracingService _tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            #endregion

            // A depth above 1 means another operation's plugin started this call, such as this
            // plugin's own Update; returning here stops that chain.
            if (_context.Depth > 1)
            {
                return;
            }

            // The licence check runs before any authorization is read. The exception aborts the
            // whole operation and shows its message to the user.
            if (LicensingKeyValidate(_service) == false)
            {
                throw new InvalidPluginExecutionException("Not a valid license key , please contact LANTEBEX.");

            }
            // Only records whose default flag equals 1 (true) are returned. The name ordering has
            // no effect on the result, since every match but the triggering record is cleared.
            var query = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>" +
                        "<entity name='mtccc_authorization'>" +
                        "<attribute name='mtccc_authorizationid' />" +
                        "<attribute name='mtccc_name' />" +
                        "<attribute name='createdon' />" +
                        "<attribute name='mtccc_defaultauthorization' />" +
                        "<order attribute='mtccc_name' descending='false' />" +
                        "<filter type='and'>" +
                        "<condition attribute='mtccc_defaultauthorization' operator='eq' value='1' />" +
                        "</filter>" +
                        "</entity>" +
                        "</fetch>";
            // The triggering record appears in these results only when its flag is already stored
            // as true.
            var entityCollection = _service.RetrieveMultiple(new FetchExpression(query));
            if (entityCollection.Entities != null)
            {
                _tracing.Trace("total count" + entityCollection.Entities.Count);
                foreach (var existingAuth in entityCollection.Entities)
                {
                    _tracing.Trace("one");
                    if (existingAuth.Contains("mtccc_defaultauthorization"))
                    {
                        _tracing.Trace("two");
                        _tracing.Trace(existingAuth.GetAttributeValue<bool>("mtccc_defaultauthorization").ToString());
                        // This repeats the fetch filter; a true bool prints as "True".
                        if(existingAuth.GetAttributeValue<bool>("mtccc_defaultauthorization").ToString() == "True")
                        {
                            _tracing.Trace("true" + _context.PrimaryEntityId.ToString() + "," + existingAuth.Id.ToString());
                            // Equal Guids give equal strings. Example: the results hold A (the
                            // triggering record) and B, so only B is updated and A keeps its flag.
                            if (_context.PrimaryEntityId.ToString() != existingAuth.Id.ToString())
                            {
                                // The new entity carries only the Id and the flag, so the update
                                // writes just that one column.
                                Entity updateAuth = new Entity(existingAuth.LogicalName);
                                updateAuth.Id = existingAuth.Id;
                                _tracing.Trace("existingAuth.Id");
                                updateAuth["mtccc_defaultauthorization"] = false;
                                _service.Update(updateAuth);
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Valid only when a licence record with the expected name exists and its first match has
        /// lantebex_isvalid set to true. No match, or a missing flag, counts as invalid.
        /// </summary>
        private bool LicensingKeyValidate(IOrganizationService _service)
        {
            bool x;
            var licQuery = new QueryExpression();
            licQuery.EntityName = "lantebex_licensing";
            licQuery.ColumnSet = new ColumnSet(true);
            licQuery.Criteria.AddCondition("lantebex_name", ConditionOperator.Equal, "LANTEBEXCreditCardProcessing");
            RetrieveMultipleRequest retrieveMultipleRequest = new RetrieveMultipleRequest();
            retrieveMultipleRequest.Query = licQuery;
            RetrieveMultipleResponse retrieveMultipleResponse = (RetrieveMultipleResponse)_service.Execute(retrieveMultipleRequest);
            if (retrieveMultipleResponse == null || retrieveMultipleResponse.EntityCollection.Entities.Count <= 0)
            {

                x = false;

            }
            else
            {
                // Only the first returned record is checked, so when several licence records share
                // the name, the first one decides.
                x = (retrieveMultipleResponse.EntityCollection.Entities[0].Contains("lantebex_isvalid") && (bool)retrieveMultipleResponse.EntityCollection.Entities[0]["lantebex_isvalid"]) ? true : false;
            }
            return x;
        }
}
}
