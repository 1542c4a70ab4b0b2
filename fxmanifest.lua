fx_version 'cerulean'
game 'gta5'

client_script 'dist/RefuelingNozzle.Client.net.dll'
server_script 'dist/RefuelingNozzle.Server.net.dll'

ui_page 'html/index.html'

files {
    'settings.ini',
    'html/index.html',
    'html/sounds/*.wav'
}
