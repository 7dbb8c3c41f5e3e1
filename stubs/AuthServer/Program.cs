using BelmeRen.AuthServer;

// Stand-in for the sign-in server; start it with --urls http://127.0.0.1:PORT (see README).
SignInServer.Create(args).Run();
