# Greets each player in the chat once the player is ready, and tells everyone who joined.

def greet(player):
    sv.send_message("Welcome to " + sv.name + ", " + player.name + "! This is " + sv.map + ".", player)
    print(player.name + " was greeted")

def announce(player):
    sv.send_to_everyone(player.name + " joined the game.")

sv.player_ready += greet
sv.player_connect += announce
print("greeting module loaded")
