// The server's files name Octopus.Core's namespaces as Core.* from inside their own namespaces (once Octopus.Server.*); this alias keeps that form.
global using Core = Octopus.Core;
