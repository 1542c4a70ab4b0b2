fx_version 'cerulean'
game 'gta5'

client_script 'dist/RefuelingNozzle.Client.net.dll'
server_script 'dist/RefuelingNozzle.Server.net.dll'

files {
    'settings.ini'
}
