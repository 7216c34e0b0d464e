// Stand-in for the PelneNor e-shop web services, the Renrenor cloud API and Aukro's backend.
// Usage: dotnet run --project stubs/WebServer -- --urls http://127.0.0.1:5080 --data <data.json> --token <token[,token...]>
WebServerStub.StubServer.Create(args).Run();
