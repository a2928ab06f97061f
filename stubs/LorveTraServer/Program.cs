// Stand-in server for the agent's outside hosts: the sign-in gateway (/gateway), each store's
// HintsService (/stores/{store}/HintsService/v1.0/rest) and the updates host (/updates). State is
// loaded from seed.json and kept in memory. Listens on 127.0.0.1:5080 unless --urls says otherwise.
using LorveTraServer;

var seedPath = Path.Combine(AppContext.BaseDirectory, "seed.json");
var app = StandInServer.Build(args, seedPath);
app.Run();
