/*
 * Reads source servers, server documents, local server records, timeline shares and timelines, and
 * turns each server into a SettingsServerDto. Each dto's source and target ids are added to the
 * MigrationInfo map, and the result pairs the default server's source id with the dtos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Server;

internal static partial class SettingsServerMigration
{
    public static Tuple<int?, SettingsServerDto[]> MigrateSettings(SourceDatabaseReader reader, IStringProtector protector, MigrationInfo info, CancellationToken cancellationToken)
    {
        SourceServer[] servers = reader.GetServers(cancellationToken).ToArray();
        SourceServerDocument[] documents = reader.GetServerDocuments(cancellationToken).ToArray();
        // The local server documents keep each server's id and tag approval, under the server's friendly name.
        SourceServer[] localServers = reader.ReadServers(cancellationToken).ToArray();
        foreach (SourceServer server in servers)
        {
            // Links the records through the document: the server's document gives a FriendlyName,
            // and the local record whose Name equals it supplies the Uuid and tag approval.
            SourceServer local = localServers.FirstOrDefault(l => l.Name == documents.FirstOrDefault(d => d.ServerId == server.Id)?.FriendlyName);
            if (local != null)
            {
                server.Uuid = local.Uuid;
                server.ApproveServerTags = local.ApproveServerTags;
            }
        }
        SourceTimelineShare[] shares = reader.GetTimelineShares(cancellationToken).ToArray();
        IEnumerable<SourceTimeline> timelines = reader.GetTimelines(cancellationToken);

        // With no servers, the result has a null default id and an empty array.
        if (!servers.Any())
            return new Tuple<int?, SettingsServerDto[]>(null, new SettingsServerDto[0]);

        // Preference order: the first server with ServerType 3, then the first enabled one, then
        // the first in the list. For example, with A (type 1, disabled) and B (type 3), B is
        // chosen.
        SourceServer defaultServer = servers.FirstOrDefault(s => s.ServerType == 3)
                                     ?? servers.FirstOrDefault(s => s.IsEnabled)
                                     ?? servers.First();

        SettingsServerDto[] dtos = servers.Select(server =>
        {
            SourceServerDocument document = documents.FirstOrDefault(d => d.ServerId == server.Id);
            SourceTimeline[] serverTimelines = shares
                .Where(share => share.ServerId == server.Id)
                .Select(share => timelines.Single(timeline => share.TimelineId == timeline.TimelineId))
                .ToArray();

            // ReferenceEquals makes the flag true only for the chosen default instance.
            SettingsServerDto dto = CreateServerDto(server, document, serverTimelines, ReferenceEquals(server, defaultServer), protector);
            info.SourceServerIdToTargetServerIdMap.Add(server.Id, dto.Id);
            return dto;
        }).ToArray();

        // The returned id is the default server's source id, not its target dto id.
        return new Tuple<int?, SettingsServerDto[]>(defaultServer.Id, dtos);
    }
}
