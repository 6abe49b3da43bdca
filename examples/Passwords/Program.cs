// Example for 017 (TorlaToCommon), a library that no program of the suite calls: a random password of the
// length given (default 12), and the user and process-controller passwords derived from a text and a key.
using System;
using System.Security.Cryptography;
using TorlaToCommon;

var length = args.Length > 0 ? byte.Parse(args[0]) : (byte)12;
var text = args.Length > 1 ? args[1] : "john.smith";
var key = RandomNumberGenerator.GetBytes(32);

Console.WriteLine("Random password:             " + PasswordGenerator.GeneratePassword(length));
Console.WriteLine("User password:               " + PasswordGenerator.GenerateUserPassword(key, text, length));
Console.WriteLine("Process-controller password: " + PasswordGenerator.GenerateProcessControllerPassword(key, text));
