/*
 * Looks up a domain by its name or by one of its aliases, limited to DomainType 2, and replies
 * with the domain's delivery address. Execute parses the name and queues Process on DBPool.
 * Process runs the query, sends one reply and ends the command.
 */
using System;

namespace DataMaxNet.Commands
{
    class CmdETRNDomain : NormalCommand
    {
        /// <summary>
        /// Execute sets this before it queues Process, so Process always sees the parsed name.
        /// </summary>
        string _domainName;

        protected override UserCommand Clone()
        {
            return new CmdETRNDomain();
        }

        public override void Execute()
        {
            try
            {
                // An exception raised here, such as from argument parsing, is Nak'd with its
                // message. The catch also has to end the command, because Process is never queued.
                _domainName = GetStringNonBlank(0);

                DBPool.QueueWork (new DBPool.DataOperation (Process));
            }
            catch (System.Exception x)
            {
                Nak(x.Message);
                EndCommand();
            }
        }

        private void Process(System.Data.SqlClient.SqlConnection sql)
        {
            // {0} appears twice, so one name can match either Domains.DomainName or a DomainAlias
            // row. DomainType 2 is the value that CmdGetMailFromStatus names DT_ETRN.
            System.Data.SqlClient.SqlDataReader reader = DBPool.ExecuteSingle(sql, "SELECT DeliveryAddress FROM Domains LEFT OUTER JOIN DomainAlias ON Domains.ID = DomainAlias.DomainID WHERE ((Domains.DomainName = {0}) OR (dbo.DomainAlias.AliasName = {0})) AND DomainType=2", _domainName);

            if (reader.Read())
            {
                // The reply is a single 'Y' line holding DeliveryAddress, and no Ack follows it.
                FieldBuilder builder = new FieldBuilder('Y');
                builder += reader[0];
                TagReply(builder);
            }
            else
            {
                Nak(Error.NotFound);
            }

            reader.Close();

            EndCommand();
        }
    }
}
