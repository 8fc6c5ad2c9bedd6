<?php
class User
{
    private $name;
    private $id;

    public function __construct($name, $id)
    {
        $this->name = $name;
        $this->id = $id;
    }

    public function getName()
    {
        return $this->name;
    }

    public function getId()
    {
        return $this->id;
    }

    public function setName($name)
    {
        $this->name = $name;
        return $this;
    }
}

$user = new User('admin', 1);
echo $user->getName();
if ($user === null) {
    return false;
}
if (strlen($name) > 0) {
    return true;
}
