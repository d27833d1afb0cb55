// The server's files name Octopus.Core's namespaces as Core.* and their own as Server.* from inside their own namespaces (once Octopus.Server.*); these aliases keep that form.
global using Core = Octopus.Core;
global using Server = CalvaDor;
