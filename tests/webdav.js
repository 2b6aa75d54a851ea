// Starts the webdav-server package for the tests: a folder served with one user.
// Usage: node webdav.js <node_modules> <port> <folder> <password>   (user "cm")
'use strict';
const [modules, port, folder, password] = process.argv.slice(2);
const webdav = require(require('path').join(modules, 'webdav-server')).v2;
const users = new webdav.SimpleUserManager();
const user = users.addUser('cm', password, false);
const privileges = new webdav.SimplePathPrivilegeManager();
privileges.setRights(user, '/', ['all']);
const server = new webdav.WebDAVServer({
  port: Number(port), hostname: '127.0.0.1', privilegeManager: privileges,
  httpAuthentication: new webdav.HTTPBasicAuthentication(users, 'tests'),
});
server.setFileSystem('/', new webdav.PhysicalFileSystem(folder), () => server.start(() => {}));
