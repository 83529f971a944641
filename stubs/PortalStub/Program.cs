// Stand-in for the school portal: its web API (/api/...), its socket server hub (/prosocket)
// and, with --kiosk ADDRESS, a kiosk's local server (hub /signalr on ADDRESS:5500 and the UDP
// discovery responder on port 5501). Announcements and restart commands are sent by hand or by a
// test through /stub/announce and /stub/restart. Every call is printed.
//
// Options: --port 5080, --users users.json, --clock-skew SECONDS, --kiosk ADDRESS,
//          --update-package ZIP --update-version VERSION
using PortalStub;

var app = Stub.Create(args);
app.Run();
