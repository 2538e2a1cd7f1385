namespace PelroTec.Agent;

internal enum StatusKind { Waiting, Connected, Warning, Error, Ended }

internal enum LogKind { Info, Ok, Error }
