/*
 * Maps a domain name to its Domains.ID. Execute parses the name and queues Process, which replies
 * with the ID or NotFound and then ends the command.
 */
using System;

namespace DataMaxNet.Commands
{
    class CmdFindDomainRecord : NormalCommand
    {
        string _domainName;

        protected override UserCommand Clone()
        {
            return new CmdFindDomainRecord();
        }

        public override void Execute()
        {
            try
            {
                _domainName = GetStringNonBlank (0);

                DBPool.QueueWork (new DBPool.DataOperation (Process));
            }
            catch (System.Exception x)
            {
                // This runs only when parsing fails. Process is never queued in that case, so
                // EndCommand has to be called here.
                Nak (x.Message);
                EndCommand ();
            }
        }

        private void Process(System.Data.SqlClient.SqlConnection sql)
        {
            // Matches DomainName exactly. Unlike the ETRN and mail-status lookups, it does not
            // search DomainAlias.
            System.Data.SqlClient.SqlDataReader reader = DBPool.ExecuteSingle(sql, "SELECT ID FROM Domains where DomainName={0}", _domainName);

            if (reader.Read())
            {
                // The reply is a 'Z' line whose only field is the ID.
                FieldBuilder builder = new FieldBuilder('Z');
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
